// Stand-in for the image and membership parts of the maker's TWebApi library (not to be had).
// Declared for A.EJ's image handlers; their behaviour comes with the jobs that call them (ProcTable.UploadFuncs).
using System;
using System.Collections.Specialized;
using TLibs;

namespace TWebApi
{
    public static partial class TWebUtil
    {
        public static class WImage
        {
            public class Request
            {
                public uint ImageId;
            }

            public static Request GetRequest(TConnection connection, string source, NameValueCollection query) =>
                throw new NotImplementedException("WImage.GetRequest");

            public static string GetImage(ref uint imageId) => throw new NotImplementedException("WImage.GetImage");

            public static string Decrypt(string source) => throw new NotImplementedException("WImage.Decrypt");
        }

        public static class WMembership
        {
            public static int ChkSession(string session) => throw new NotImplementedException("WMembership.ChkSession");
        }
    }
}
