// Until TableController.cs joins this branch's build (issue 4): its three request classes that TableController.2.cs
// reads, as that file declares them. Delete this file when the two branches meet.
using TWebApi;

namespace AmsServer.Controllers
{
    public partial class TableController
    {
        public class RequestLoginData { public string Cc, Pp, TableName, PpField, Cond, AppSettings; public int Select; public bool Revalidate; }

        public class RequestSearchId { public string TableName, OtherFields, Cond; public uint Id; public byte[] Sql; public RequestParam[] Pars; }

        public class RequestSearchCode { public string TableName, Code, OtherFields, Cond; public byte[] Sql; public RequestParam[] Pars; }
    }
}
