// Stand-in for the maker's TWebApi library (not to be had): request parameters and their type table,
// the transaction kinds and the statement helper that the handler tables call.
using System;
using System.Globalization;
using MySql.Data.MySqlClient;
using TLibs;

namespace TWebApi
{
    /// <summary>A request's parameter: Type indexes the TWebUtil type tables.</summary>
    public class RequestParam
    {
        public string Name;
        public int Type;
        public string Value;
    }

    public enum SqlTranType
    {
        None,
        Insert,
        Update,
        Delete,
        BeginCommit,
    }

    public static class App
    {
        public static void ExecNQ(TConnection connection, string sql, MySqlParameter[] pars) => connection.ExecSql(sql, pars);
    }

    public static partial class TWebUtil
    {
        // Parameter type codes: 0 text, 1 integer, 2 big integer, 3 decimal, 4 date and time, 5 bytes in base64.
        public static readonly MySqlDbType[] SqlDataTypes =
        {
            MySqlDbType.VarChar, MySqlDbType.Int32, MySqlDbType.Int64, MySqlDbType.Decimal, MySqlDbType.DateTime, MySqlDbType.Blob
        };

        public static readonly Func<string, object>[] ParamValue =
        {
            v => v,
            v => int.Parse(v, CultureInfo.InvariantCulture),
            v => long.Parse(v, CultureInfo.InvariantCulture),
            v => decimal.Parse(v, CultureInfo.InvariantCulture),
            v => DateTime.Parse(v, CultureInfo.InvariantCulture),
            v => Convert.FromBase64String(v)
        };
    }
}
