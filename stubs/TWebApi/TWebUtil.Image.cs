// Stand-in for the image and membership parts of the maker's TWebApi library (not to be had), which HandlerTables' image
// handlers (ProcTable.UploadFuncs) call with an uploaded file.
using System.Collections.Specialized;
using System.IO;
using MySql.Data.MySqlClient;
using TFileUtil;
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

            /// <summary>
            /// Takes in an uploaded image: a new row of the form's ImageTable (its FileName) gives the id, and the file
            /// moves to that id's place in the storage (form fields SaveFolder and Database).
            /// </summary>
            public static Request GetRequest(TConnection connection, string source, NameValueCollection query)
            {
                connection.ExecSql("INSERT INTO " + query["ImageTable"] + " (FileName) VALUES (@FileName)", out long id, out _,
                    new MySqlParameter("@FileName", query["FileName"]));
                string path = TFileManager.FilePath(query["SaveFolder"], query["Database"], query["ImageTable"], (uint)id, query["FileName"]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.Move(source, path);
                return new Request { ImageId = (uint)id };
            }

            public static string GetImage(ref uint imageId) => imageId.ToString();

            /// <summary>The text that an uploaded source file holds in base64.</summary>
            public static string Decrypt(string source) => File.ReadAllText(source).FromBase64();
        }

        public static class WMembership
        {
            /// <summary>The id of the active user that a session names, or LogicalBase.FailLogon.</summary>
            public static int ChkSession(string session) =>
                (int?)(uint?)new TConnection().ExecScalar("SELECT mssId FROM mssuser WHERE mssUser=@User AND mssActive='Y'",
                    new MySqlParameter("@User", session)) ?? LogicalBase.FailLogon;
        }
    }
}
