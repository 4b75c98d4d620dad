using System;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using MySql.Data.MySqlClient;
using TLibs;

namespace AmsServer
{
    /// <summary>
    /// The database link, the named locks and the credentials check of the XSql routes.
    /// </summary>
    public static class MainApi
    {
        public static TLock Locks => TApp.Locks;

        public static TConnection GetDb() => new TConnection();

        /// <summary>
        /// Passes when the request's Basic credentials name an active user of the logon table, and
        /// counts the access; throws otherwise.
        /// </summary>
        public static Task CheckToken()
        {
            AuthenticationHeaderValue.TryParse(HttpContext.Current?.Request.Headers["Authorization"], out var header);
            var creds = new Creds(header);
            if (creds.Name == null)
                throw new UnauthorizedAccessException("No credentials");
            if (creds.Pass == null || !ValidCredentials(creds.Name, creds.Pass))
                throw new UnauthorizedAccessException("Invalid credentials");
            return Task.FromResult(0);
        }

        internal static bool ValidCredentials(string user, string password)
        {
            var db = GetDb();
            var found = db.ExecScalar(HandlerTables.SqlTexts[1](),
                new MySqlParameter("SQL_SYSUSER", user),
                new MySqlParameter("SQL_SYSPASSWD", password),
                new MySqlParameter("SQL_SYSACTIVE", "Y"));
            if (found == null)
                return false;
            db.ExecSql(HandlerTables.SqlTexts[2]());
            return true;
        }
    }
}
