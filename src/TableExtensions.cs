using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Jil;
using Newtonsoft.Json;
using TLibs;

namespace AmsServer
{
    public static class TableExtensions
    {
        /// <summary>The JSON body as T; default(T) for a body that is not JSON.</summary>
        public static async Task<T> BodyToJson<T>(this HttpContent content)
        {
            // Only a JsonReaderException becomes default(T); any other exception reaches the
            // caller.
            try { return JSON.Deserialize<T>(await content.ReadAsStringAsync()); }
            catch (JsonReaderException) { return default(T); }
        }

        public static string DB2s(this object value) => TConnection.Text(value);

        /// <summary>The text of base64 (a JSON byte[] arrives decoded already).</summary>
        public static string FromBase64String(this string value) => value.FromBase64();

        public static string FromBase64String(this byte[] value) => value.GetString();

        /// <summary>
        /// A negative length reaches Substring and throws ArgumentOutOfRangeException.
        /// </summary>
        public static string Left(this string value, int length) => value.Length <= length ? value : value.Substring(0, length);

        /// <summary>
        /// Only "" and "0" count as zero; null comes back as null.
        /// </summary>
        public static string IfZero(this string value, string other) => value == "" || value == "0" ? other : value;

        /// <summary>A where clause of the query string's pairs (field = value), "" without one.</summary>
        public static string PathFilter(this HttpRequest request)
        {
            var query = request.QueryString;
            var conn = Utils.NewConn();
            // Pairs are joined with "and", so ?a=1&b=2 gives "where a = … and b = …". A key given
            // twice is compared with its values joined by commas.
            return query.Count == 0 ? "" : "where " + string.Join(" and ", query.AllKeys.Select(k => Controllers.TableController.SqlName(k) + " = " + conn.SqlParamParse(query[k])));
        }

        public static DataSet QuerySql(this TConnection conn, SqlBuilder sql, params object[] pars) => conn.QuerySql(sql.ToString(), pars);

        public static DataSetToJson DsToIntToken(this TConnection conn, ref DataSet ds, string memtable)
        {
            // Only the first table is read, so a DataSet with no tables throws here.
            var table = ds.Tables[0];
            return new DataSetToJson
            {
                Table = memtable,
                Fields = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray(),
                Rows = table.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(TConnection.Text).ToArray()).ToList()
            };
        }

        /// <summary>The table's columns and their types.</summary>
        public static DynamicSchema ToTableSchema(this string table) => DynamicSchema.Of(table);
    }
}
