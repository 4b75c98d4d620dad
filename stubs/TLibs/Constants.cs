// Stand-in for the constants, phrases and empty arrays of the maker's TLibs library (not to be had).
namespace TLibs
{
    public static class Constants
    {
        // SignalR: the connection timeout in seconds; the heartbeat is a third of it times the factor,
        // at most MaxConnectionTimeout seconds, or DefaultHeartBeatInterval seconds without a timeout.
        public const int SignalTimeoutSeconds = 110;
        public const double DefaultConnectionTimeout = 1;
        public const double MaxConnectionTimeout = 30;
        public const double DefaultHeartBeatInterval = 10;

        // Numbering commands from a device: take the next number, ask again for the one taken, report the one in use.
        public const char CC_CloudFromDevice = 'F';
        public const char CC_CloudResponseRepeatFromDevice = 'A';
        public const char CC_CloudResponseFromDevice = 'U';
    }

    /// <summary>Phrases that answers show.</summary>
    public static class PL
    {
        public static string cmd_succeeded = "Command succeeded";
    }

    public static class Array<T>
    {
        public static readonly T[] Empty = new T[0];
    }
}
