/*
 * Declares four enumerations that carry no behaviour of their own.
 */
namespace AmsServer
{
    public enum Direction : int
    {
        /// <summary>
        /// Auto is zero, so an unset Direction defaults to it.
        /// </summary>
        Auto,
        TimeIn,
        TimeOut,
    }

    public enum FingerType : int
    {
        Attendance,
        Administrator,
        Shutdown,
    }

    public enum UserSql
    {
        None,
        Admin,
        Employee,
        Idle,
    }

    public enum UserActForm
    {
        None,
        Holiday,
    }
}
