// The obfuscator's proxy classes of namespace A: each G stands for the one framework call that its call
// sites make. IA and JA are hidden constant tables: they are declared without their values.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web.Configuration;
using System.Web.Hosting;
using System.Web.Http;
using MySql.Data.MySqlClient;
using TLibs;

namespace A
{
    internal static class HB { internal static void G(string folder) => TDebug.Folder = Path.Combine(HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory, folder); }
    internal static class UB
    {
        // The host name may be pointed elsewhere by an appSetting of the same name.
        internal static void G(string server, string user, string password, string database)
        {
            TApp.Database = database;
            TApp.ConnectionString = new MySqlConnectionStringBuilder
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
    internal static class RB { internal static void G(Action<HttpConfiguration> register) => GlobalConfiguration.Configure(register); }
    internal static class IA { private static int[] table; internal static int G(int index) => table[index]; }
    internal static class JA { private static string[] table; internal static string G(int index) => table[index]; }
    internal static class AB { internal static int G(string s) => s.Length; }
    internal static class AL { internal static IFormatProvider G() => CultureInfo.InvariantCulture; }
    internal static class BD { internal static Assembly G() => Assembly.GetExecutingAssembly(); }
    internal static class BL { internal static char[] G(string s) => s.ToCharArray(); }
    internal static class CD { internal static FileStream G(string path, FileMode mode, FileAccess access) => new FileStream(path, mode, access); }
    internal static class DD { internal static string[] G(Assembly assembly) => assembly.GetManifestResourceNames(); }
    internal static class ED { internal static void G(Stream stream) => stream.Close(); }
    internal static class EQ { internal static void G(FileStream stream, byte[] data, int offset, int count) => stream.Write(data, offset, count); }
    internal static class FD { internal static Assembly G(byte[] data) => Assembly.Load(data); }
    internal static class FL { internal static object G(IEnumerator e) => e.Current; }
    internal static class GA { internal static byte[] G(long key, Stream stream) => AmsServer.ResourceDecryptor.Decrypt(key, stream); }
    internal static class GL { internal static string G(string path) => Path.GetDirectoryName(path); }
    internal static class HL { internal static bool G(string a, string b, StringComparison comparison) => string.Equals(a, b, comparison); }
    internal static class IB { internal static string[] G(string s, char[] separators) => s.Split(separators); }
    internal static class IL { internal static int G(string s, IFormatProvider provider) => int.Parse(s, provider); }
    internal static class JL { internal static string G(Assembly assembly) => assembly.Location; }
    internal static class KD { internal static bool G(string path) => File.Exists(path); }
    internal static class KU { internal static string G(char[] chars) => new string(chars); }
    internal static class LD { internal static Hashtable G() => new Hashtable(); }
    internal static class LF { internal static bool G(IEnumerator e) => e.MoveNext(); }
    internal static class ML { internal static object G(Hashtable table, string key) => table[key]; }
    internal static class ND { internal static FileInfo G(string path) => new FileInfo(path); }
    internal static class OD { internal static bool G(string s, string marker) => s.Contains(marker); }
    internal static class OL { internal static ICollection G(Hashtable table) => table.Keys; }
    internal static class OQ { internal static void G(object o) => Monitor.Enter(o); }
    internal static class OR { internal static string G(string a, string b) => string.Concat(a, b); }
    internal static class PL { internal static void G(string path) => Directory.CreateDirectory(path); }
    internal static class QD { internal static string G(ResolveEventArgs args) => args.Name; }
    internal static class RL { internal static int G(string s, char c, int start) => s.IndexOf(c, start); }
    internal static class RY { internal static char[] G(int length) => new char[length]; }
    internal static class SC { internal static byte[] G; }
    internal static class SL { internal static string G(string s) => s.Trim(); }
    internal static class TD { internal static string G(string a, string b) => Path.Combine(a, b); }
    internal static class UL { internal static string G() => Path.GetTempPath(); }
    internal static class UP { internal static void G(IDisposable d) => d.Dispose(); }
    internal static class VD { internal static AppDomain G() => AppDomain.CurrentDomain; }
    internal static class VF { internal static int G(string s, char c) => s.IndexOf(c); }
    internal static class VL { internal static Assembly G(byte[] data, byte[] symbols) => Assembly.Load(data, symbols); }
    internal static class WC { internal static Assembly G; }
    internal static class WD { internal static void G(AppDomain domain, ResolveEventHandler handler) => domain.AssemblyResolve += handler; }
    internal static class WF { internal static string G(string s, int start, int length) => s.Substring(start, length); }
    internal static class WL { internal static Assembly G(string path) => Assembly.LoadFile(path); }
    internal static class WR { internal static bool G(string a, string b) => string.Equals(a, b); }
    internal static class XD { internal static Stream G(Assembly assembly, string name) => assembly.GetManifestResourceStream(name); }
    internal static class XL { internal static IEnumerator G(ICollection collection) => collection.GetEnumerator(); }
    internal static class XQ { internal static void G(object o) => Monitor.Exit(o); }
    internal static class YD { internal static void G(Hashtable table, string key, object value) => table[key] = value; }
    internal static class ZD { internal static int G(FileInfo file) => (int)file.Length; }
}
