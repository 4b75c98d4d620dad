using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Hosting;
using System.Web.Http;
using TLibs;
using TWebApi;

namespace AmsServer.Controllers
{
    /// <summary>The helpers of the routes of TableController.cs.</summary>
    public partial class TableController
    {
        Creds Creds => new Creds(Request.Headers.Authorization);

        /// <summary>The request's link is closed when the request ends, whichever way it ends.</summary>
        protected override void Dispose(bool disposing)
        {
            myConn.Close();
            base.Dispose(disposing);
        }

        /// <summary>The administrator's account, role and filter ("Config/Admin", ^ separated) that the fast login gives.</summary>
        string[] Admin => TAppRegistry.Read("Config", "Admin").Split('^');

        /// <summary>Marks a text result as text.</summary>
        string txtbin => "txt";

        /// <summary>This server's time as an SQL literal.</summary>
        string CurrentTime => "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'";

        UploadProgress CurrentProgress
        {
            get => UploadProgress.Current.GetOrAdd(Creds.Name ?? "", _ => new UploadProgress());
            set { if (value == null) UploadProgress.Current.TryRemove(Creds.Name ?? "", out _); else UploadProgress.Current[Creds.Name ?? ""] = value; }
        }

        IHttpActionResult ReturnError(Exception ex) => Content(HttpStatusCode.InternalServerError, "err ^ " + ex.Message);

        IHttpActionResult ReturnQuery(DataSetToJson token) => Ok(token);

        static bool IsError(string result) => result.StartsWith("err");

        static string AndIfNeeded(string cond) => string.IsNullOrWhiteSpace(cond) || cond.TrimStart().StartsWith("and ") ? cond ?? "" : "and " + cond;

        TLog NewLogFile() => new TLog(System.IO.Path.Combine(TDebug.Folder ?? System.IO.Path.GetTempPath(), "table" + Utils.Date() + ".log"));

        void Info(string text) => NewLogFile().Info(text);

        string DsToStr(ref DataSet ds) => myConn.DsToStr(ref ds);

        /// <summary>The table "tbl_" + name where there is one, else name.</summary>
        static string TableReference(TConnection conn, string name) =>
            conn.ExecScalar("select table_name from information_schema.tables where table_schema = database() and table_name = @t",
                new MySql.Data.MySqlClient.MySqlParameter("t", "tbl_" + name)) != null ? "tbl_" + name : name;

        /// <summary>The text as it is where the whole of it fits pattern; throws otherwise, before it reaches any SQL.</summary>
        static string Checked(string text, string pattern) =>
            text == null || Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase) ? text : throw new ArgumentException("Not allowed in SQL: " + text);

        /// <summary>A table or column name, a table with its database before a dot.</summary>
        internal static string SqlName(string name) => Checked(name, @"^[\w$]*(\.[\w$]+)?$");

        /// <summary>A list of field names, each maybe table.*, * or with an alias.</summary>
        static string SqlNames(string names) => Checked(names, @"^(\s*(\*|[\w$]+(\.[\w$]+)?(\.\*)?)(\s+(as\s+)?[\w$]+)?\s*(,|$))*$");

        /// <summary>A comparison operator, maybe after not, or none.</summary>
        static string SqlOperator(string op) => Checked(op, @"^\s*(not\s*)?(=|<>|!=|<=>|<=|>=|<|>|like|in|regexp|exists)?\s*$");

        const string Comparison = @"[\w$.]+\s*(=|<>|!=|<=|>=|<|>)\s*('[^'\\:@?]*'|-?\d+(\.\d+)?)";

        /// <summary>
        /// A login's own condition, the SQL text that a caller sends before signing in: comparisons of a column with a
        /// literal joined by and, which narrow the users and reach no other SQL.
        /// </summary>
        internal static string LoginCond(string cond) => Checked(cond, $@"^\s*((and\s+)?{Comparison}(\s+and\s+{Comparison})*)?\s*$");

        /// <summary>Administrators see everything (0); others get the configured filter.</summary>
        static int filter2(int filter, string role) => role == "admin" ? 0 : filter;

        /// <summary>Text values with their accents dropped and other non-ASCII characters as '?'.</summary>
        static void ConvertToAscii(ref SqlParams pars)
        {
            foreach (var p in pars.Pars.Where(p => p.Type == 0 && p.Value != null))
                p.Value = Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(p.Value.Normalize(NormalizationForm.FormD)
                    .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray()));
        }

        /// <summary>Inserts the values into table; answers the new id, or "err ^ message".</summary>
        string NewRecord(string table, RequestParam[] pars)
        {
            try
            {
                return myConn.QueryScalar("insert into " + SqlName(table) + " set " + string.Join(", ", pars.Select(p => SqlName(p.Name) + " = param(:" + p.Name + ")")) +
                    "; select last_insert_id()", pars);
            }
            catch (Exception ex) { return "err ^ " + ex.Message; }
        }

        /// <summary>Sets the values after the first in the row that the first (the key) names; answers the rows changed.</summary>
        string UpdateRecord(string table, RequestParam[] pars) =>
            myConn.ExecNonQuery("update " + SqlName(table) + " set " + string.Join(", ", pars.Skip(1).Select(p => SqlName(p.Name) + " = param(:" + p.Name + ")")) +
                " where " + SqlName(pars[0].Name) + " = param(:" + pars[0].Name + ")", pars);

        /// <summary>Adds the code's seed record (id 0) with the given assignments.</summary>
        void AddRecWithZero(string assignments) => myConn.ExecNonQuery("insert into is_code set id = 0, " + assignments);

        /// <summary>After a wrong password: counts a try (tranlink) on each code whose day (pp2) at this time is more than pp4 minutes away.</summary>
        void DateDiff(DataRow row) => myConn.ExecNonQuery("update is_code set tranlink = tranlink + 1 where timestampdiff(minute, param(:t)," +
            " concat(pp2, ' ', curtime())) > pp4", "t", DateTime.Now);

        /// <summary>Moves the user's partly uploaded file aside; answers its new name ("" when there is none).</summary>
        string ShelveFile(string fileName)
        {
            string file = HostingEnvironment.MapPath("~/upload/file/" + fileName);
            if (fileName == null || !System.IO.File.Exists(file))
                return "";
            string shelved = fileName + "." + DateTime.Now.ToString("yyyyMMddHHmmss");
            System.IO.File.Move(file, HostingEnvironment.MapPath("~/upload/file/" + shelved));
            return shelved;
        }
    }
}
