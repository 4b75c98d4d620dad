// Stand-in for TLog of the maker's TLibs library (not to be had): appends timed lines to one log file.
using System;
using System.IO;

namespace TLibs
{
    public class TLog
    {
        private readonly string file;

        public TLog(string file)
        {
            this.file = file;
        }

        public void Info(string text)
        {
            lock (typeof(TLog))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.AppendAllText(file, DateTime.Now.ToString("HH:mm:ss ") + text + Environment.NewLine);
            }
        }
    }
}
