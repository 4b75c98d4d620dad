using System.IO;

namespace AmsServer
{
    /// <summary>The ASCII separators that the text results use: RS between rows, US between fields.</summary>
    public static class Ascii
    {
        public const char SOH = '\x01', GS = '\x1D', RS = '\x1E', US = '\x1F';

        /// <summary>Appends the texts to the file as one line.</summary>
        public static void AppendAllText(string path, string[] texts) => File.AppendAllText(path, string.Concat(texts) + "\n");
    }
}
