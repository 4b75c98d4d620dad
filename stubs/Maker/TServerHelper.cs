// Stand-in for the maker's TServerHelper library (not to be had): MySqlHelper over a TConnection.
using System.Data;
using MySql.Data.MySqlClient;
using TLibs;

namespace TServerHelper
{
    public static class MySqlHelper
    {
        public static MySqlParameter CreateParameter(string name, MySqlDbType type, object value) => DbUtil.CreateParam(name, type, value);

        /// <summary>Runs a statement; true when it touched a row.</summary>
        public static bool Execute(TConnection connection, string sql, params MySqlParameter[] pars) =>
            connection.NonQuery(sql, out _, out _, pars);

        /// <summary>Runs a statement on the connection, within its transaction if one is open; true when it touched a row.</summary>
        public static bool Execute(MySqlConnection connection, string sql, params MySqlParameter[] pars)
        {
            var command = new MySqlCommand(sql, connection);
            command.Parameters.AddRange(pars);
            int rows = command.ExecuteNonQuery();
            command.Parameters.Clear();
            return rows > 0;
        }

        public static object ExecuteScalar(TConnection connection, string sql, params MySqlParameter[] pars) => connection.ExecScalar(sql, pars);

        /// <summary>A reader that closes the connection when it closes.</summary>
        public static MySqlDataReader ExecuteReader(MySqlConnection connection, string sql, params MySqlParameter[] pars)
        {
            var command = new MySqlCommand(sql, connection);
            command.Parameters.AddRange(pars);
            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }
    }
}
