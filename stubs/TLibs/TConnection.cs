// Stand-in for TConnection of the maker's TLibs library (not to be had): a MySQL link that opens a
// pooled MySqlConnection for each call, so one instance serves concurrent requests.
using System;
using System.Data;
using MySql.Data.MySqlClient;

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
    }
}
