// Stand-in for the parts of the maker's TConnection (TLibs) that the TableController pieces .2 to .8 call: parameter
// makers, statements with their counts, the static link, the operations log (table oplog) and the plain connection.
using System.Data;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using TWebApi;

namespace TLibs
{
    public partial class TConnection
    {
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
