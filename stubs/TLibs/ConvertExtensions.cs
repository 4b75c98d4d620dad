// Stand-in for conversions of the maker's TLibs library (not to be had): hex text, values as text,
// reversible encryption, exceptions as text and times as whole seconds since 2000.
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TLibs
{
    public static class ConvertExtensions
    {
        private static readonly DateTime IntegerTimeBase = new DateTime(2000, 1, 1);
        private static readonly byte[] Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("TLibs"));

        /// <summary>The UTF-8 bytes of the text in hex.</summary>
        public static string StringToHex(this string value) =>
            string.Concat(Encoding.UTF8.GetBytes(value).Select(b => b.ToString("X2")));

        public static byte[] FromHexToBytes(this string hex) =>
            Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();

        public static byte[] HexToBytes(this string hex) => hex.FromHexToBytes();

        public static string HexToString(this string hex) => Encoding.UTF8.GetString(hex.FromHexToBytes());

        /// <summary>The value as text: "" for null, UTF-8 for bytes, invariant culture for numbers and dates.</summary>
        public static string AsString(this object value)
        {
            switch (value)
            {
            case null:
            case DBNull _:
                return string.Empty;
            case byte[] bytes:
                return Encoding.UTF8.GetString(bytes);
            case char[] chars:
                return new string(chars);
            case DateTime date:
                return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            case IFormattable formattable:
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            default:
                return value.ToString();
            }
        }

        public static int AsLength(this string value) => value == null ? 0 : value.Length;

        public static DateTime AsDateTime(this string value) => DateTime.Parse(value, CultureInfo.InvariantCulture);

        /// <summary>The text encrypted with AES, in base64; Decrypt undoes it.</summary>
        public static string Encrypt(this string value)
        {
            using (Aes aes = Aes.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value);
                return Convert.ToBase64String(aes.CreateEncryptor(Key, Key.Take(16).ToArray()).TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        public static string Decrypt(this string value)
        {
            using (Aes aes = Aes.Create())
            {
                byte[] bytes = Convert.FromBase64String(value);
                return Encoding.UTF8.GetString(aes.CreateDecryptor(Key, Key.Take(16).ToArray()).TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        public static string ExceptionToString(this Exception ex) => ex.GetType().Name + ": " + ex.Message;

        public static int ToIntegerTime(this DateTime value) => (int)((value.Ticks - IntegerTimeBase.Ticks) / TimeSpan.TicksPerSecond);

        public static DateTime FromIntegerTime(this int value) => IntegerTimeBase.AddSeconds(value);
    }
}
