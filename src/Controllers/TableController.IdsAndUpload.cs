/*
 * Serves JSON endpoints that read one or more columns of a row by Id, test whether a row matches a
 * condition, look up or insert a row by Name, run client-supplied SQL with typed parameters, and
 * accept uploaded files. Each action parses its request body with TWebUtil.RequestJson, builds SQL
 * for the shared Cn connection, and replies through TWebUtil or through Ok with Jil serialization.
 * Every action except UploadFile6 turns an exception into TWebUtil.InternalServerError. File
 * handling is split in two: UploadFilePre reads log info for a log code from LogCn, and
 * UploadFile6 passes the saved file to a ProcTable.UploadFuncs entry and records the outcome under
 * that log code.
 */
using AmsServer.Procs;
using Jil;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using TLibs;
using TWebApi;
using File = AmsServer.Procs.File;
using Task = System.Threading.Tasks.Task;

namespace AmsServer.Controllers
{
  public partial class TableController : ApiController
  {
    public class RequestFieldFromId6
    {
      public string TableName { get; set; }
      public string Field { get; set; }
      public long Id { get; set; }
    }

    public async Task<IHttpActionResult> FieldFromId6()
    {
      try
      {
        RequestFieldFromId6 reqData = await TWebUtil.RequestJson<RequestFieldFromId6>(Request);
        // The table name is wrapped in backticks, with each backtick inside it doubled, so a`b
        // becomes `a``b`. The Id is bound as a typed Int64 parameter.
        string sql = "SELECT " + SqlName(reqData.Field) + " FROM `" + reqData.TableName.Replace("`", "``") + "` WHERE `Id` = @Id";
        object result = TWebUtil.DBSelect(Cn, sql, new MySqlParameter("@Id", MySqlDbType.Int64) { Value = reqData.Id });
        // A null result is returned as an empty string, not as an error.
        return TWebUtil.OkJson<string>(result == null ? string.Empty : result.ToString());
      }
      catch (Exception ex)
      {
        return TWebUtil.InternalServerError(ex);
      }
    }

    public class RequestFieldsFromId6
    {
      public string TableName { get; set; }
      public string Fields { get; set; }
      public long Id { get; set; }
    }

    public async Task<IHttpActionResult> FieldsFromId6()
    {
      try
      {
        RequestFieldsFromId6 reqData = await TWebUtil.RequestJson<RequestFieldsFromId6>(Request);
        MySqlParameter sqlPar = new MySqlParameter("@Id", MySqlDbType.Int64) { Value = reqData.Id };
        string sql = "SELECT " + SqlNames(reqData.Fields) + " FROM `" + reqData.TableName.Replace("`", "``") + "` WHERE `Id` = @Id";
        string[] result;
        using (MySqlDataReader dr = TWebUtil.DBSelectReader(Cn, sql, sqlPar))
        {
          // FieldCount is the number of columns in the result set, so the array has one slot for
          // each selected column. Only the first row is read.
          int fCount = dr.FieldCount;
          if (dr.Read())
          {
            result = new string[fCount];
            for (int n = 0; n < fCount; n += 1)
            {
              // A database NULL comes back as DBNull, whose ToString gives an empty string.
              result[n] = dr.GetValue(n).ToString();
            }
          }
          else
          {
            // When no row matches, the reply is an empty array.
            result = Array.Empty<string>();
          }
        }

        return TWebUtil.OkJson<string[]>(result);
      }
      catch (Exception ex)
      {
        return TWebUtil.InternalServerError(ex);
      }
    }

    public class RequestTableCond
    {
      public string Table { get; set; }
      public string Cond { get; set; }
    }

    [BasicAuthenticationFilter]
    public async Task<IHttpActionResult> IdCheckExist()
    {
      try
      {
        RequestTableCond reqData = await TWebUtil.RequestJson<RequestTableCond>(Request);
        // LIMIT 1 stops at the first match. The reply is 1 when any row satisfies Cond and 0
        // otherwise.
        object result = TWebUtil.DBSelect(Cn, "SELECT Id FROM " + SqlName(reqData.Table) + " WHERE " + reqData.Cond + " LIMIT 1");
        return TWebUtil.OkJson<int>(result == null ? 0 : 1);
      }
      catch (Exception ex)
      {
        return TWebUtil.InternalServerError(ex);
      }
    }

    public class RequestIdFromName
    {
      public string TableName { get; set; }
      public string Name { get; set; }
      public bool AutoCode { get; set; }
    }

    public async Task<IHttpActionResult> IdFromName()
    {
      try
      {
        RequestIdFromName reqData = await TWebUtil.RequestJson<RequestIdFromName>(Request);

        MySqlParameter sqlPar = new MySqlParameter("@Name", MySqlDbType.VarChar) { Value = reqData.Name };
        object ret = TWebUtil.DBSelect(Cn, "SELECT Id FROM " + SqlName(reqData.TableName) + " WHERE Name=@Name", sqlPar);
        // When a row with this Name already exists, its Id is returned as an unsigned 32-bit
        // number and nothing is inserted.
        if (ret != null) { return Ok(JSON.Serialize(Convert.ToUInt32(ret), Options.ISO8601)); }

        long id = 0;
        int cnt = 0;
        if (reqData.AutoCode)
        {
          // The Code value is computed from the table and from Procs.File.Branch of the name, then
          // inserted together with the name.
          string code = Procs.File.Code(Cn, SqlName(reqData.TableName), Procs.File.Branch(reqData.Name));
          TWebUtil.ExecWithId(Cn, "INSERT INTO " + SqlName(reqData.TableName) + " (Code,Name) VALUES(@Code,@Name)", ref id, ref cnt,
            new MySqlParameter("@Code", MySqlDbType.VarChar) { Value = code }, sqlPar);
        }
        else
        {
          TWebUtil.ExecWithId(Cn, "INSERT INTO " + SqlName(reqData.TableName) + " (Name) VALUES(@Name)", ref id, ref cnt, sqlPar);
        }

        // The new row's id from ExecWithId is cast to uint, which matches the type used for an
        // existing row's reply.
        return Ok(JSON.Serialize((uint)id, Options.ISO8601));
      }
      catch (Exception ex)
      {
        return TWebUtil.InternalServerError(ex);
      }
    }

    public class RequestNonQuery6
    {
      public string Sql { get; set; }
      public int ExecPar { get; set; } = 0;
      public int ExecAfter { get; set; } = 0;
      public int Multiple { get; set; } = 0;
      /// <summary>
      /// Pars defaults to an empty array, so Pars.Length is 0 when it is not set.
      /// </summary>
      public RequestDBParameter[] Pars { get; set; } = Array.Empty<RequestDBParameter>();
      public uint UserId { get; set; } = 0;
      public byte UserType { get; set; } = 0;
      public string ActForm { get; set; } = null;
      public string ActInfo { get; set; } = null;
    }

    [BasicAuthenticationFilter]
    public async Task<IHttpActionResult> NonQuery6()
    {
      try
      {
        RequestNonQuery6 reqData = await TWebUtil.RequestJson<RequestNonQuery6>(Request);
        // The placeholders " (TType)" and "^NOW^" in the SQL text are replaced with the values in
        // TWebUtil.SqlTranType and TWebUtil.SqlNow.
        string sql = reqData.Sql.Replace(" (TType)", TWebUtil.SqlTranType).Replace("^NOW^", TWebUtil.SqlNow);
        // When ExecPar is 0, all Pars are bound; otherwise only the first ExecPar entries are
        // bound. For example, with 5 Pars and ExecPar 3, three MySqlParameters are built.
        int pCount = (reqData.ExecPar == 0 ? reqData.Pars.Length : reqData.ExecPar);
        MySqlParameter[] sqlPars = Array.Empty<MySqlParameter>();
        if (pCount > 0)
        {
          sqlPars = new MySqlParameter[pCount];
          for (int n = 0; n < pCount; n += 1)
          {
            int type = reqData.Pars[n].Type;
            // The parameter's Type is an index into both SqlDataTypes, which gives the column
            // type, and ParamValue, which converts the raw value.
            sqlPars[n] = new MySqlParameter(reqData.Pars[n].Name, TWebUtil.SqlDataTypes[type]) { Value = TWebUtil.ParamValue[type](reqData.Pars[n].Value) };
          }
        }

        // With Multiple set, each statement ending in ';' runs through Exec with the same
        // parameter set. For "A;B;C", A and B run in this loop and C remains in sql for ExecWithId
        // below.
        if(reqData.Multiple != 0)
        {
          while(true)
          {
            int p = sql.IndexOf(';');
            if (p == -1) { break; }
            TWebUtil.Exec(Cn, sql.Substring(0, p), sqlPars);
            sql = sql.Substring(p + 1);
          }
        }

        long id = 0;
        int cnt = 0;
        // id and cnt come only from the final statement.
        TWebUtil.ExecWithId(Cn, sql, ref id, ref cnt, sqlPars);
        if (reqData.ExecAfter != 0)
        {
          // ExecAfter selects a follow-up function from ProcTable.ExecAfterFuncs. It receives all
          // Pars, ExecPar, a default SqlTranType and the id.
          ProcTable.ExecAfterFuncs[reqData.ExecAfter](Cn, reqData.Pars, reqData.ExecPar, default(SqlTranType), (uint)id);
        }
        if (reqData.UserId != 0)
        {
          // A log entry is written only when UserId is nonzero. When an id exists, ActInfo is
          // prefixed with a fixed label and that id.
          TWebUtil.Log(Cn, reqData.UserId, reqData.UserType, reqData.ActForm, (byte)0, (id == 0 ? String.Empty : "보고번호 " + id) + reqData.ActInfo);
        }

        // The reply is a two-element array holding the id and the count.
        return Ok(JSON.Serialize(new long[] { id, cnt }, Options.ISO8601));
      }
      catch (Exception ex)
      {
        return TWebUtil.InternalServerError(ex);
      }
    }

    public async Task<IHttpActionResult> UploadFile6()
    {
      int logCode = 0;
      // The provider saves each uploaded part in the system temp directory, and file.LocalFileName
      // points there.
      MultipartFormDataStreamProvider provider = new MultipartFormDataStreamProvider(System.IO.Path.GetTempPath());
      try
      {
        if (!Request.Content.IsMimeMultipartContent()) throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);
        await Request.Content.ReadAsMultipartAsync(provider);
        // Only the first file is processed because of the break. When no file is sent, nothing
        // runs and the reply is Ok(null).
        foreach(MultipartFileData file in provider.FileData)
        {
          NameValueCollection nvColl = provider.FormData;
          // logCode is assigned before ProcCode is parsed, so a failure after this point can still
          // be recorded under it in the catch block.
          logCode = int.Parse(nvColl.Get("LogCode"));
          int procCode = int.Parse(nvColl.Get("ProcCode"));
          TWebUtil.LogErrUpdate(LogCn, logCode, ProcTable.UploadFuncs[procCode](Cn, file.LocalFileName, nvColl).ToString());
          break;
        }
        return Ok<object>(null);
      }
      catch (Exception ex)
      {
        // Errors are written to the log only once a log code has been parsed. The stack trace is
        // added only when TApp.IsDebug is set, with its line breaks replaced so it fits on one
        // line.
        if(logCode != 0)
        {
          TWebUtil.LogErrUpdate(LogCn, logCode, "Error : " + ex.Message + (ex.InnerException == null ? string.Empty : ", Inner : " + ex.InnerException.Message) + (TApp.IsDebug ? ", Det : " + ex.StackTrace.Replace("\r\n", ", Det : ") : string.Empty));
        }
        // The client gets Ok with an empty string even on failure, so the outcome can only be seen
        // in the log entry.
        return Ok(string.Empty);
      }
    }

    public async Task<IHttpActionResult> UploadFilePre()
    {
      try
      {
        int logCode = await TWebUtil.RequestJson<int>(Request);
        string logInfo;
        // When GetParentLogInfo returns false, the reply is an empty string.
        if (!TWebUtil.GetParentLogInfo(LogCn, logCode, out logInfo)) { logInfo = string.Empty; }
        return Ok(JSON.Serialize<string>(logInfo, Options.ISO8601));
      }
      catch (Exception ex)
      {
        return TWebUtil.InternalServerError(ex);
      }
    }

    public class RequestRetrieveFileName
    {
      public string FileName { get; set; }
    }

    public async Task<IHttpActionResult> RetrieveFile(string _1, string _2, string _3, string _4, string _5)
    {
      try
      {
        RequestRetrieveFileName reqData = await TWebUtil.RequestJson<RequestRetrieveFileName>(Request);
        // The FileName from the body is passed along with route values _1, _2 and _5, and _4 is
        // converted with ToInt.
        return File(_1, _2, _5, reqData.FileName, _4.ToInt());
      }
      catch (Exception ex)
      {
        return TWebUtil.InternalServerError(ex);
      }
    }
  }
}
