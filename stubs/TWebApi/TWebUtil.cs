// Stand-in for the maker's TWebApi library (not to be had): request parameters and their type tables,
// the transaction kinds, request and answer bodies, statement helpers over a TConnection, the operations log
// (table oplog) and the progress of downloads.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Results;
using Jil;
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

    /// <summary>A field's name, type and value, as RequestParam.</summary>
    public class ParPairF : RequestParam
    {
    }

    public enum SqlTranType
    {
        Insert = 1,
        Update = 2,
        BeginCommit = 4,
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

        public class RequestMsg
        {
        }

        public class ProgressRec
        {
            public int Index, MaxIndex;
        }

        public static readonly ConcurrentDictionary<string, ProgressRec> Progress = new ConcurrentDictionary<string, ProgressRec>();

        /// <summary>What " (TType)" and "^NOW^" stand for in a statement.</summary>
        public const string SqlTranType = " ENGINE=InnoDB", SqlNow = "NOW()";

        /// <summary>The ExecAfter handlers by position; the application sets them (HandlerTables.ExecAfters).</summary>
        public static Action<TConnection, RequestParam[], short, TWebApi.SqlTranType, uint>[] SqlExecAfter;

        /// <summary>Whether a value of each parameter type (see SqlDataTypes) is empty: no text, or a zero number.</summary>
        public static readonly Func<string, bool>[] ParamEmpty =
        {
            string.IsNullOrEmpty,
            v => string.IsNullOrEmpty(v) || decimal.Parse(v, CultureInfo.InvariantCulture) == 0,
            v => string.IsNullOrEmpty(v) || decimal.Parse(v, CultureInfo.InvariantCulture) == 0,
            v => string.IsNullOrEmpty(v) || decimal.Parse(v, CultureInfo.InvariantCulture) == 0,
            string.IsNullOrEmpty,
            string.IsNullOrEmpty
        };

        public static async Task<T> RequestJson<T>(HttpRequestMessage request) => JSON.Deserialize<T>(await request.Content.ReadAsStringAsync());

        public static string BodyString(string body) => body.Trim().Trim('"');

        public static ProgressRec DownloadProgress(string id) => Progress.TryGetValue(id, out var rec) ? rec : null;

        public static IHttpActionResult OkJson<T>(T value) => Answer(HttpStatusCode.OK, JSON.Serialize(value), "application/json");

        /// <summary>500 with the exception's message.</summary>
        public static IHttpActionResult InternalServerError(Exception e) => Answer(HttpStatusCode.InternalServerError, e.Message, "text/plain");

        static IHttpActionResult Answer(HttpStatusCode code, string text, string type) =>
            new ResponseMessageResult(new HttpResponseMessage(code) { Content = new StringContent(text, Encoding.UTF8, type) });

        /// <summary>
        /// The parameters @p<first>... of the first count pars, and the statement's lists: kind '1' (update) gives
        /// "name=@p0,..." in sql; otherwise (insert) sql takes "name,..." and names "@p0,...".
        /// </summary>
        public static void SetInsertUpdatePars(RequestParam[] pars, int kind, int count, int first, ref MySqlParameter[] sqlPars, ref StringBuilder sql, ref StringBuilder names)
        {
            sqlPars = new MySqlParameter[count];
            sql = new StringBuilder();
            names = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                string name = "@p" + (first + i), separator = i == 0 ? "" : ",";
                sqlPars[i] = new MySqlParameter(name, SqlDataTypes[pars[i].Type]) { Value = ParamValue[pars[i].Type](pars[i].Value) };
                sql.Append(separator).Append(pars[i].Name);
                if (kind == '1')
                    sql.Append('=').Append(name);
                else
                    names.Append(separator).Append(name);
            }
        }

        public static void SetInsertUpdatePars(RequestParam[] pars, int kind, int count, int first, ref MySqlParameter[] sqlPars, ref StringBuilder sql)
        {
            StringBuilder names = null;
            SetInsertUpdatePars(pars, kind, count, first, ref sqlPars, ref sql, ref names);
        }

        public static object DBSelect(TConnection connection, string sql, params MySqlParameter[] pars) => connection.ExecScalar(sql, pars);

        public static MySqlDataReader DBSelectReader(TConnection connection, string sql, params MySqlParameter[] pars) => connection.ExecuteReader(sql, pars);

        public static void Exec(TConnection connection, string sql, params MySqlParameter[] pars) => connection.ExecSql(sql, pars);

        public static void ExecWithId(TConnection connection, string sql, ref long id, ref int rows, params MySqlParameter[] pars) =>
            connection.ExecSql(sql, out id, out rows, pars);

        public static void UploadOplog(TConnection connection, uint userId, byte userType, byte actForm, byte actType, string info) =>
            connection.Oplog(userId, userType, actForm, actType, info);

        public static void Log(TConnection connection, uint userId, byte userType, string actForm, byte actType, string info) =>
            connection.Oplog(userId, userType, actForm, actType, info);

        /// <summary>Writes the outcome of the work that log row logCode stands for.</summary>
        public static void LogErrUpdate(TConnection connection, int logCode, string result) =>
            connection.ExecSql("UPDATE oplog SET Result=@Result WHERE Id=@Id", new MySqlParameter("@Result", result), new MySqlParameter("@Id", logCode));

        /// <summary>The Info of log row logCode, which the work's own log rows hang from; false when there is none.</summary>
        public static bool GetParentLogInfo(TConnection connection, int logCode, out string info)
        {
            info = (string)connection.ExecScalar("SELECT Info FROM oplog WHERE Id=@Id", new MySqlParameter("@Id", logCode));
            return info != null;
        }
    }
}
