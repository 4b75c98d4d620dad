// Stand-in for TDebug of the maker's TLibs library (not to be had): appends timed lines to a dated log file
// in the log folder that the application names at start.
using System;
using System.IO;
using System.Web.Hosting;

namespace TLibs
{
    public static class TDebug
    {
        public static string Folder { get; set; }

        /// <summary>Logs go to this folder of the site's own.</summary>
        public static void SetFolder(string folder) =>
            Folder = Path.Combine(HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory, folder);

        public static void Log(string text)
        {
            if (Folder != null)
                new TLog(Path.Combine(Folder, DateTime.Now.ToString("yyyy-MM-dd") + ".log")).Info(text);
        }
    }
}
