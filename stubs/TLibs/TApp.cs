// Stand-in for TApp of the maker's TLibs library (not to be had): the application's details, its
// database link and its named locks, whether logins pass through the manual login page, and the debug switch.
using System.Web.Configuration;
using MySql.Data.MySqlClient;

namespace TLibs
{
    public static class TApp
    {
        public static string Title { get; set; }
        public static string Version { get; set; }
        public static string UpgradeVersion { get; set; }
        public static string Database { get; set; }
        public static string ConnectionString { get; set; }
        public static TLock Locks { get; } = new TLock();
        public static bool IsManual { get; set; }

        /// <summary>Whether the site runs with compilation debug on (Web.config).</summary>
        public static bool IsDebug => System.Web.HttpContext.Current?.IsDebuggingEnabled == true;

        public static TConnection AddConnection() => new TConnection(ConnectionString);

        /// <summary>The database link; an appSetting named as the server may point it at another host.</summary>
        public static void SetDatabase(string server, string user, string password, string database)
        {
            Database = database;
            ConnectionString = new MySqlConnectionStringBuilder
            {
                Server = WebConfigurationManager.AppSettings[server] ?? server,
                UserID = user,
                Password = password,
                Database = database,
                SslMode = MySqlSslMode.None,
                CharacterSet = "utf8mb4"
            }.ToString();
        }
    }
}
