// Stand-in for small helpers of the maker's TServerUtil, TTendUtil and JilFormatter libraries (not to be had).
using System;
using Jil;

namespace TServerUtil
{
    public static class ServerAppUtil
    {
        public static DateTime LocalDateTimeNow() => DateTime.Now;
    }

    public static class ClientAppUtil
    {
        /// <summary>Seconds from 1970-01-01 to the time as its clock reads.</summary>
        public static long DateTimeToUnixTime(DateTime time) => (long)(time - new DateTime(1970, 1, 1)).TotalSeconds;
    }
}

namespace TTendUtil
{
    public static class ConversionUtil
    {
        /// <summary>The number that the text holds, or 0.</summary>
        public static int StringToInt(string text) => int.TryParse(text, out int value) ? value : 0;
    }
}

namespace JilFormatter
{
    public static class ApContext
    {
        public static readonly Options DefOptions = Options.Default;
    }
}
