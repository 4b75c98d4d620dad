// Stand-in for TConnection of the maker's TLibs library (not to be had): the calls of the SignalR hub.
using MySql.Data.MySqlClient;

namespace TLibs
{
    public partial class TConnection
    {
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
    }
}
