// Stand-in for the text-SQL side of TConnection of the maker's TLibs library (not to be had): SQL with
// "param(:name)" or ":name" placeholders that SqlParam fills with SQL literals, results as text with
// rows split by Ascii RS (\x1E) and fields by US (\x1F), and a held link whose server thread id is Count.
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using TWebApi;

namespace TLibs
{
    public partial class TConnection
    {
        private MySqlConnection link;

        /// <summary>The table that the request's last statement named, kept per request (its async flow).</summary>
        private static readonly AsyncLocal<string> lastTable = new AsyncLocal<string>();

        /// <summary>Opens the held link (unpooled, so each link has its own server thread) unless open.</summary>
        public void Connect()
        {
            lock (this)
                if (link == null || link.State != ConnectionState.Open)
                {
                    link = new MySqlConnection(new MySqlConnectionStringBuilder(ConnectionString) { Pooling = false }.ToString());
                    link.Open();
                }
        }

        public void Close()
        {
            lock (this)
                link?.Close();
        }

        /// <summary>The server thread id of the held link, 0 when closed.</summary>
        public int Count => link != null && link.State == ConnectionState.Open ? link.ServerThread : 0;

        public string LogFile => Path.Combine(TDebug.Folder ?? Path.GetTempPath(), "sql" + DateTime.Now.ToString("yyyyMMdd") + ".log");

        public void Info(string text) => new TLog(LogFile).Info(text);

        /// <summary>The name/value pair that SqlParam takes.</summary>
        public static object[] SqlParamParse(string name, object value) => new[] { name, value };

        /// <summary>The values as SQL literals, comma separated.</summary>
        public string SqlParamParse(params object[] values) => string.Join(", ", values.Select(Literal));

        /// <summary>
        /// Fills each "param(:name)" or ":name" of sql with the literal of its value; pars are name, value
        /// pairs or RequestParams (their value converted by type).
        /// </summary>
        public string SqlParam(string sql, params object[] pars)
        {
            pars = pars ?? new object[0];
            for (int i = 0; i < pars.Length; i++)
            {
                string name; object value;
                if (pars[i] is RequestParam p) { name = p.Name; value = TWebUtil.ParamValue[p.Type](p.Value); }
                else { name = (string)pars[i]; value = pars[++i]; }
                string literal = Literal(value);
                sql = Regex.Replace(sql, @"param\(:" + Regex.Escape(name) + @"\)|:" + Regex.Escape(name) + @"\b", _ => literal);
            }
            return sql;
        }

        private static string Literal(object value)
        {
            switch (value)
            {
                case null: case DBNull _: return "NULL";
                case bool b: return b ? "1" : "0";
                case DateTime d: return "'" + d.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                case byte[] bytes: return "X'" + BitConverter.ToString(bytes).Replace("-", "") + "'";
                case string s: return "'" + MySqlHelper.EscapeString(s) + "'";
                case IConvertible c when !(value is char): return c.ToString(CultureInfo.InvariantCulture);
                default: return "'" + MySqlHelper.EscapeString(value.ToString()) + "'";
            }
        }

        /// <summary>Remembers the table that a statement names first, for FieldsFromId.</summary>
        private string Named(string sql)
        {
            var m = Regex.Match(sql, @"\b(?:from|into|update|join)\s+`?(\w+)", RegexOptions.IgnoreCase);
            if (m.Success)
                lastTable.Value = m.Groups[1].Value;
            if (DynamicAppCache.DynamicLog)
                lock (DynamicAppCache.DynamicLog2)
                {
                    DynamicAppCache.DynamicSql = sql;
                    DynamicAppCache.DynamicLog2.Add(sql);
                }
            return sql;
        }

        /// <summary>Runs the statement; answers the rows it touched, or "err ^ message".</summary>
        public string ExecNonQuery(string sql, params object[] pars)
        {
            try
            {
                ExecSql(Named(SqlParam(sql, pars)), out _, out int rows);
                return rows.ToString();
            }
            catch (Exception ex)
            {
                return "err ^ " + ex.Message;
            }
        }

        public void ExecAsyncNonQuery(string sql) => Task.Run(() => ExecNonQuery(sql));

        public DataSet QuerySql(string sql, params object[] pars)
        {
            var ds = new DataSet();
            using (var connection = new MySqlConnection(ConnectionString))
                new MySqlDataAdapter(Named(SqlParam(sql, pars)), connection).Fill(ds);
            return ds;
        }

        /// <summary>The result table is named memtable.</summary>
        public DataSet QuerySql(string sql, string memtable, RequestParam[] pars)
        {
            var ds = QuerySql(sql, (object[])pars);
            if (!string.IsNullOrEmpty(memtable))
                ds.Tables[0].TableName = memtable;
            return ds;
        }

        public string QueryRow(string sql, params object[] pars)
        {
            var rows = QuerySql(sql, pars).Tables[0].Rows;
            return rows.Count == 0 ? "" : string.Join(US, rows[0].ItemArray.Select(Text));
        }

        public string QueryCol(string sql, params object[] pars) =>
            string.Join(RS, QuerySql(sql, pars).Tables[0].Rows.Cast<DataRow>().Select(r => Text(r[0])));

        public string QueryScalar(string sql, params object[] pars)
        {
            var rows = QuerySql(sql, pars).Tables[0].Rows;
            return rows.Count == 0 ? "" : Text(rows[0][0]);
        }

        /// <summary>
        /// The fields (" ^ " separated) of the rows that cond selects: from the table that cond names
        /// ("from t where ..."), else from the table of the request's last statement, params before any.
        /// </summary>
        public string FieldsFromId(string fields, string cond, params object[] pars)
        {
            cond = (cond ?? "").Trim();
            if (!Regex.IsMatch(cond, @"^from\b", RegexOptions.IgnoreCase))
                cond = "from " + (lastTable.Value ?? "params") + (cond == "" || Regex.IsMatch(cond, @"^where\b", RegexOptions.IgnoreCase) ? " " : " where ") + cond;
            var ds = QuerySql("select " + fields.Replace(" ^ ", ", ") + " " + cond, pars);
            return DsToStr(ref ds);
        }

        /// <summary>The id of the row whose field (select is "table.field") holds value; "" if none.</summary>
        public string IdFromField(string select, string value)
        {
            int dot = select.LastIndexOf('.');
            return QueryScalar("select id from " + select.Substring(0, dot) + " where " + select.Substring(dot + 1) + " = param(:v)", "v", value);
        }

        public string DsToStr(ref DataSet ds) =>
            string.Join(RS, ds.Tables[0].Rows.Cast<DataRow>().Select(r => string.Join(US, r.ItemArray.Select(Text))));

        /// <summary>The first table as readable text: a header line, then the rows, columns padded.</summary>
        public string DsToStrBeauty(ref DataSet ds)
        {
            var table = ds.Tables[0];
            var lines = new[] { table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray() }
                .Concat(table.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(Text).ToArray())).ToList();
            var widths = Enumerable.Range(0, table.Columns.Count).Select(i => lines.Max(l => l[i].Length)).ToArray();
            return string.Join("\n", lines.Select(l => string.Join(" | ", l.Select((v, i) => v.PadRight(widths[i]))).TrimEnd()));
        }

        private const string RS = "\x1E", US = "\x1F";

        public static string Text(object value) =>
            value is DateTime d ? d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss")
            : value is byte[] b ? Encoding.UTF8.GetString(b) : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
