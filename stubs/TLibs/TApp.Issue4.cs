// Stand-in for TApp of the maker's TLibs library (not to be had): whether logins pass through the
// manual login page.
namespace TLibs
{
    public static partial class TApp
    {
        public static bool IsManual { get; set; }
    }
}
