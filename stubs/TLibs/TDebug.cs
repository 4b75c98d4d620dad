// Stand-in for TDebug of the maker's TLibs library (not to be had): appends dated lines to a log file
// in the log folder that the application names at start.
using System;
using System.IO;

namespace TLibs
{
    public static class TDebug
    {
        private static readonly object sync = new object();

        public static string Folder { get; set; }

        public static void Log(string text)
        {
            if (Folder == null)
                return;
            lock (sync)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                    DateTime.Now.ToString("HH:mm:ss ") + text + Environment.NewLine);
            }
        }
    }
}
