// Stand-in for string and byte extensions of the maker's TLibs library (not to be had).
using System;
using System.Text;

namespace TLibs
{
    public static class Extensions
    {
        public static string FromBase64(this string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));

        public static string GetString(this byte[] value) => Encoding.UTF8.GetString(value);
    }
}
