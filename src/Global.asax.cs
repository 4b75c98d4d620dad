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
            A.HB.G("log");

            TApp.Title = "AMS-3";
            TApp.Version = "1.0";
            TApp.UpgradeVersion = "v2025-09-22";

            A.UB.G("ds-xmlserver", "amsuser", string.Empty, "AMS");

            // Convert.ToByte("") throws a FormatException, so a missing ConfigByte1, ConfigByte2,
            // ConfigInt1 or ConfigInt2 setting stops start-up. Values outside 0-255 for the bytes,
            // or outside the Int32 range for the ints, also throw.
            A.EJ.z = Convert.ToByte(WebConfigurationManager.AppSettings["ConfigByte1"] ?? "");
            A.EJ.aa = Convert.ToByte(WebConfigurationManager.AppSettings["ConfigByte2"] ?? "");
            A.EJ.ab = Convert.ToInt32(WebConfigurationManager.AppSettings["ConfigInt1"] ?? "");
            A.EJ.ac = Convert.ToInt32(WebConfigurationManager.AppSettings["ConfigInt2"] ?? "");

            // Routes are registered last, once logging, application details, the database link and
            // the numeric settings are in place.
            A.RB.G((Action<HttpConfiguration>)(WebApiConfig.Register));
        }
    }
}
