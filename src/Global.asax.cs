/*
 * Configures the application at startup. It sets the log folder, then the title, version strings
 * and database settings through TApp. It copies four numeric app settings into HandlerTables and
 * registers Web API configuration last.
 */
using System;
using System.Web;
using System.Web.Configuration;
using System.Web.Http;
using TLibs;

namespace AmsServer
{
    public class WebApiApplication : HttpApplication
    {
        public WebApiApplication()
        {
        }

        protected void Application_Start()
        {
            TDebug.SetFolder("log");

            TApp.Title = "AMS-3";
            TApp.Version = "1.0";
            TApp.UpgradeVersion = "v2025-09-22";

            TApp.SetDatabase("ds-xmlserver", "amsuser", string.Empty, "AMS");

            // A missing key becomes an empty string, which Convert.ToByte rejects with a
            // FormatException, so Application_Start fails. A value above 255 throws an
            // OverflowException.
            HandlerTables.ConfigByte1 = Convert.ToByte(WebConfigurationManager.AppSettings["ConfigByte1"] ?? "");
            HandlerTables.ConfigByte2 = Convert.ToByte(WebConfigurationManager.AppSettings["ConfigByte2"] ?? "");
            HandlerTables.ConfigInt1 = Convert.ToInt32(WebConfigurationManager.AppSettings["ConfigInt1"] ?? "");
            HandlerTables.ConfigInt2 = Convert.ToInt32(WebConfigurationManager.AppSettings["ConfigInt2"] ?? "");

            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
