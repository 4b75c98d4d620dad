// Stand-in for TApp of the maker's TLibs library (not to be had): a link to the application's database.
namespace TLibs
{
    public static partial class TApp
    {
        public static TConnection AddConnection() => new TConnection(ConnectionString);
    }
}
