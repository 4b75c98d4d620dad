using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using TLibs;

namespace AmsServer
{
    /// <summary>Dates and times as the tables keep them (yyyyMMdd, HH:mm:ss), and small SQL helpers.</summary>
    public static class Utils
    {
        public static TConnection NewConn() => new TConnection();

        public static string Date() => DateTime.Now.ToString("yyyyMMdd");

        public static string Time() => DateTime.Now.ToString("HH:mm:ss");

        public static string Time2() => DateTime.Now.ToString("HH:mm:ss.fff");

        /// <summary>The database server's date, yyyyMMdd.</summary>
        public static string DateSvr() => Convert.ToString(NewConn().ExecScalar("select date_format(curdate(), '%Y%m%d')"));

        /// <summary>The hour and minute, HHmm.</summary>
        public static long TimeSlice() => DateTime.Now.Hour * 100 + DateTime.Now.Minute;

        /// <summary>date ("yyyyMMdd HH:mm:ss") moved by number units: yyyy, m(onth), d, h, n (minute), s.</summary>
        public static string DateAdd(string number, string unit, string date)
        {
            var d = DateTime.ParseExact(date, "yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture);
            int n = int.Parse(number);
            switch (unit)
            {
                case "yyyy": d = d.AddYears(n); break;
                case "m": d = d.AddMonths(n); break;
                case "d": d = d.AddDays(n); break;
                case "h": d = d.AddHours(n); break;
                case "n": d = d.AddMinutes(n); break;
                case "s": d = d.AddSeconds(n); break;
            }
            return d.ToString("yyyyMMdd HH:mm:ss");
        }

        /// <summary>The address of the client's workstation.</summary>
        public static string WindowId() => HttpContext.Current?.Request.UserHostAddress;

        public static string ConnectionId() => Convert.ToString(NewConn().ExecScalar("select connection_id()"));

        public static string HostIp() =>
            Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();

        /// <summary>The password's MD5 digest in hex, as the password fields keep it.</summary>
        public static string Md2(string pass) =>
            string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(pass)).Select(b => b.ToString("x2")));

        /// <summary>"ok", or "--- Exp: yyyy-MM-dd ---" once the day in the row's expiry field (yyyyMMdd) is past.</summary>
        public static string ExpiresOn(DataRow row, string expiryField, string userField, string altField)
        {
            string day = string.IsNullOrEmpty(expiryField) ? "" : row[expiryField].DB2s().PadLeft(8, '0');
            return day == "" || string.CompareOrdinal(day, Date()) >= 0 ? "ok"
                : "--- Exp: " + day.Substring(0, 4) + "-" + day.Substring(4, 2) + "-" + day.Substring(6, 2) + " ---";
        }

        /// <summary>The fields of the row of table whose id is id.</summary>
        public static string FieldsFromId(TConnection conn, string table, string fields, string id) =>
            conn.FieldsFromId(fields, "from " + table + " where id = param(:id)", "id", id);

        public static DataSet QuerySql(TConnection conn, string sql, params object[] pars) => conn.QuerySql(sql, pars);

        public static string DsToStr(ref DataSet ds) => NewConn().DsToStr(ref ds);

        /// <summary>expr with the word name replaced by the literal of value.</summary>
        public static string SqlParam(string expr, string name, object value) =>
            Regex.Replace(expr, @"\b" + Regex.Escape(name) + @"\b", NewConn().SqlParamParse(value));
    }
}
