// Stand-in for small helpers of the maker's TLibs library (not to be had).
using System;
using MySql.Data.MySqlClient;

namespace TLibs
{
    public static class DbUtil
    {
        public static MySqlParameter CreateParam(string name, MySqlDbType type, object value) =>
            new MySqlParameter(name, type) { Value = value ?? DBNull.Value };
    }

    public static class StringUtil
    {
        public static string Concat(params string[] values) => string.Concat(values);
    }

    public static class LogicalBase
    {
        public const int FailLogon = -1;
    }

    public class GeneralException : Exception
    {
        public GeneralException(string message) : base(message) { }
    }
}
