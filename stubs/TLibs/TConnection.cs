// Stand-in for TConnection of the maker's TLibs library (not to be had): a MySQL link that opens a
// pooled MySqlConnection for each call, so one instance serves concurrent requests; parameter makers,
// statements with their counts, a shared link, and the operations log (table oplog).
using System;
using System.Data;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using TWebApi;

namespace TLibs
{
    public partial class TConnection
    {
        private readonly string connectionString;

        public TConnection() { }

        public TConnection(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public string ConnectionString => connectionString ?? TApp.ConnectionString;

        private MySqlConnection Open()
        {
            var connection = new MySqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        private static MySqlCommand Command(MySqlConnection connection, string sql, MySqlParameter[] pars)
        {
            var command = new MySqlCommand(sql, connection);
            if (pars != null)
                foreach (var par in pars)
                    if (par != null)
                        command.Parameters.Add(par);
            return command;
        }

        public MySqlDataReader ExecuteReader(string sql, params MySqlParameter[] pars)
        {
            var connection = Open();
            try
            {
                return Command(connection, sql, pars).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        public MySqlDataReader GetDataReader(string sql, MySqlParameter[] pars) => ExecuteReader(sql, pars);

        /// <summary>The first column of the first row, or null when there is none or it is NULL.</summary>
        public object ExecScalar(string sql, params MySqlParameter[] pars)
        {
            using (var connection = Open())
            using (var command = Command(connection, sql, pars))
            {
                var value = command.ExecuteScalar();
                command.Parameters.Clear();
                return value is DBNull ? null : value;
            }
        }

        public void ExecSql(string sql, params MySqlParameter[] pars) => ExecSql(sql, out _, out _, pars);

        public void ExecSql(string sql, out long lastId, out int rows, params MySqlParameter[] pars)
        {
            using (var connection = Open())
            using (var command = Command(connection, sql, pars))
            {
                rows = command.ExecuteNonQuery();
                lastId = command.LastInsertedId;
                command.Parameters.Clear();
            }
        }

        public MySqlDataReader Query(string sql, params MySqlParameter[] pars) => ExecuteReader(sql, pars);

        /// <summary>The first column of the first row, or null when there is none or it is NULL.</summary>
        public object QueryValue(string sql, params MySqlParameter[] pars) => ExecScalar(sql, pars);

        public void Execute(string sql, params MySqlParameter[] pars) => ExecSql(sql, pars);

        /// <summary>Runs the statement; true when it affected a row.</summary>
        public bool NonQuery(string sql, out long lastInsertedId, out int rowsAffected, params MySqlParameter[] pars)
        {
            ExecSql(sql, out lastInsertedId, out rowsAffected, pars);
            return rowsAffected > 0;
        }

        static readonly TConnection shared = new TConnection();

        public static MySqlParameter Par(string name, MySqlDbType type, object value) => DbUtil.CreateParam(name, type, value);

        /// <summary>The SET list of count pairs from start, as TWebUtil.SetInsertUpdatePars makes it for an update.</summary>
        public static void PickPars(ParPairF[] pairs, int start, int count, int first, out MySqlParameter[] pars, out StringBuilder updates)
        {
            pars = null;
            updates = null;
            TWebUtil.SetInsertUpdatePars(pairs.Skip(start).ToArray(), '1', count, first, ref pars, ref updates);
        }

        public static MySqlDataReader SqlReader(string sql, params MySqlParameter[] pars) => shared.ExecuteReader(sql, pars);

        public static object SqlScalar(string sql, params MySqlParameter[] pars) => shared.ExecScalar(sql, pars);

        public static explicit operator MySqlConnection(TConnection connection) => connection.Open();

        public object ExecuteScalar(string sql, params MySqlParameter[] pars) => ExecScalar(sql, pars);

        public object ExecuteSclarMySqlPar(string sql, params MySqlParameter[] pars) => ExecScalar(sql, pars);

        /// <summary>Runs a statement; true when it touched a row.</summary>
        public bool ExecuteNonQuery(string sql, ref long lastId, ref int rows, params MySqlParameter[] pars) =>
            NonQuery(sql, out lastId, out rows, pars);

        public void CloseReader(MySqlDataReader reader) => reader.Close();

        public void Log(string userId, TrafficLogic.Operator.Type userType, TrafficLogic.StationForm actForm, byte actType, string info) =>
            Oplog(userId, (byte)userType, (byte)actForm, actType, info);

        /// <summary>Logs a login: the user's id and name, and the table that holds the user.</summary>
        public void WriteLogin(string kind, string database, string table, uint userId, string userName) =>
            Oplog(userId, 0, table, 0, userName);

        internal void Oplog(object userId, byte userType, object actForm, byte actType, string info) =>
            ExecSql("INSERT INTO oplog (UserId, UserType, ActForm, ActType, Info) VALUES (@UserId, @UserType, @ActForm, @ActType, @Info)",
                new MySqlParameter("@UserId", userId), new MySqlParameter("@UserType", userType), new MySqlParameter("@ActForm", actForm),
                new MySqlParameter("@ActType", actType), new MySqlParameter("@Info", info));
    }
}
