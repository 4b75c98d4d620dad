// Stand-in for TError of the maker's TLibs library (not to be had): an error report made from an exception.
using System;

namespace TLibs
{
    public class TError
    {
        public string Type;
        public string Message;
        public string StackTrace;

        public static TError FromException(Exception ex) =>
            new TError { Type = ex.GetType().FullName, Message = ex.Message, StackTrace = ex.StackTrace };

        public override string ToString() => Type + ": " + Message + Environment.NewLine + StackTrace;
    }
}
