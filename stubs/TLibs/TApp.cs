// Stand-in for TApp of the maker's TLibs library (not to be had): the application's details, its
// database link and its named locks.
namespace TLibs
{
    public static partial class TApp
    {
        public static string Title { get; set; }
        public static string Version { get; set; }
        public static string UpgradeVersion { get; set; }
        public static string Database { get; set; }
        public static string ConnectionString { get; set; }
        public static TLock Locks { get; } = new TLock();
    }
}
