// The members that the TableController files share: one database link under each file's name for it, the named
// lock, the error answers and the file answer.
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using TFileUtil;
using TLibs;
using TWebApi;

namespace AmsServer.Controllers
{
    public partial class TableController
    {
        /// <summary>The radix of UniqIndex: each of its digits is the index of a parameter whose value must not repeat.</summary>
        const int SqlTranArgCap = 100;

        public static TConnection Db { get; } = new TConnection();
        TConnection ApCon => Db;
        TConnection Conn => Db;
        TConnection Cn => Db;
        TConnection LogCn => Db;
        TConnection Connection => Db;
        TConnection Rdb => Db;
        TLock LocalLock => TApp.Locks;

        static TableController()
        {
            TWebUtil.SqlExecAfter = HandlerTables.ExecAfters;
        }

        IHttpActionResult ExceptionResult(Exception e) => TWebUtil.InternalServerError(e);
        IHttpActionResult ExceptionMessage(Exception e) => TWebUtil.InternalServerError(e);
        IHttpActionResult ExceptionError(Exception e) => TWebUtil.InternalServerError(e);
        IHttpActionResult Exception(Exception e) => TWebUtil.InternalServerError(e);
        IHttpActionResult Error(Exception e) => TWebUtil.InternalServerError(e);
        IHttpActionResult GetStdResp(Exception e) => TWebUtil.InternalServerError(e);
        IHttpActionResult BadResult(string message) => BadRequest(message);
        IHttpActionResult NoData() => StatusCode(HttpStatusCode.NoContent);

        /// <summary>The stored file of an image as a download, or 404 when there is none.</summary>
        IHttpActionResult File(string saveFolder, string database, string imageTable, string fileName, int imageId)
        {
            string path = TFileManager.StorageFilePath(Cn, saveFolder, database, imageTable, (uint)imageId, fileName);
            if (path.Length == 0)
                return NotFound();
            var answer = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(System.IO.File.ReadAllBytes(path)) };
            answer.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            return ResponseMessage(answer);
        }
    }
}
