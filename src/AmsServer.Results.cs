/*
 * Declares one result enumeration; None is zero, so an unassigned InOutResult reads as None.
 */
namespace AmsServer
{
    public enum InOutResult
    {
        None,
        Welcome,
        Goodbye,
        AlreadyLoggedIn,
        AlreadyLoggedOut,
        WaitLogin,
        WaitLogout,
        FingerNotFound,
        PinNotFound,
        AccountNotFound,
    }
}
