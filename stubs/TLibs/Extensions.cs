// Stand-in for the string, byte, reader and parameter extensions of the maker's TLibs library (not to be had).
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using TWebApi;

namespace TLibs
{
    public static class Extensions
    {
        public static string FromBase64(this string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));

        public static string GetString(this byte[] value) => Encoding.UTF8.GetString(value);

        /// <summary>The text of zlib data from offset (length -1: to the end); empty for no data.</summary>
        public static string ZDecompress(this byte[] data, int offset, int length)
        {
            if (data == null || data.Length == 0)
                return string.Empty;
            int count = length < 0 ? data.Length - offset : length;
            using (var zip = new DeflateStream(new MemoryStream(data, offset + 2, count - 2), CompressionMode.Decompress))
            using (var reader = new StreamReader(zip, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        public static string UnzipToString(this MySqlDataReader reader, int i) => TZlib.UnzipToString((byte[])reader.GetValue(i));

        public static uint UInt32(this MySqlDataReader reader, int i) => Convert.ToUInt32(reader.GetValue(i));

        public static string _(this string format, string value) => string.Format(format, value);

        public static string H(this string text, string oldValue, string newValue) => text.Replace(oldValue, newValue);

        /// <summary>A text as SQL keeps it: never NULL.</summary>
        public static string ToSqlStr(this string text) => text ?? string.Empty;

        public static string ToSqlPassword(this string password) => password.ToSqlStr();

        public static bool IsNE(this string text, string other) => text != other;

        public static string ToUpper0(this string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);

        public static int ToInt(this string text) => int.Parse(text);

        /// <summary>The parameters by name, type and value, with room for extra more.</summary>
        public static MySqlParameter[] ToMySqlParameters(this RequestParam[] pars, int extra)
        {
            var result = new MySqlParameter[pars.Length + extra];
            for (int i = 0; i < pars.Length; i++)
                result[i] = new MySqlParameter(pars[i].Name, TWebUtil.SqlDataTypes[pars[i].Type]) { Value = TWebUtil.ParamValue[pars[i].Type](pars[i].Value) };
            return result;
        }

        public static MySqlParameter[] ToSqlPars(this RequestParam[] pars) => pars == null ? new MySqlParameter[0] : pars.ToMySqlParameters(0);

        /// <summary>Parameters from name and value in turn.</summary>
        public static MySqlParameter[] ToSqlPars(this string[] pars) =>
            pars == null ? new MySqlParameter[0] : Enumerable.Range(0, pars.Length / 2).Select(i => new MySqlParameter(pars[2 * i], pars[2 * i + 1])).ToArray();

        public static string FillFormat(this byte[] sql) => Encoding.UTF8.GetString(sql).FillFormat();

        /// <summary>The statement with its placeholders filled: " (TType)" and "^NOW^".</summary>
        public static string FillFormat(this string sql) => sql.Replace(" (TType)", TWebUtil.SqlTranType).Replace("^NOW^", TWebUtil.SqlNow);
    }
}
