/*
 * These actions read a JSON request body, run SQL against MySQL through TConnection, and return
 * the results as JSON. Most take SQL text run through FillFormat and parameters converted by
 * ToSqlPars, then read each value as a string via ToString. Post and PutIdFromField build their
 * own SELECT text from table and column names in the request. Each action wraps its work in
 * try/catch and passes any exception to Exception.
 */
using A;
using Jil;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Results;
using TLibs;

using static A.F;

namespace AmsServer.Controllers {
  public partial class TableController : ApiController {
    // POST api/<controller>
    [BasicAuthenticationFilter]
    public async Task<IHttpActionResult> Post() {
      try {
        var req = await TWebApi.TWebUtil.RequestJson<RequestTranExist>(Request);
        var pars = new MySqlParameter("Id", MySqlDbType.Int32) { Value = req.Id };
        // TranTables is a '|' list whose entries are "table" or "table:column"; the name of the
        // first table with a matching row is returned. For "A|B:RefId", table A is checked on
        // req.Field, then table B on RefId.
        foreach (var field in req.TranTables.Split('|')) {
          var tableInfo = field.Split(':');
          // Only the first two ':' parts are used, so "A:B:C" checks column B of table A.
          var column = tableInfo.Length == 1 ? req.Field : tableInfo[1];
          // Doubling each backtick keeps a backtick inside a name from ending the quoted
          // identifier. A null column gives an empty identifier.
          var sql = $"SELECT 1 FROM `{tableInfo[0].Replace("`", "``")}` WHERE `{column?.Replace("`", "``")}` = {req.Cond} LIMIT 1";
          // 최대한 빠른 연산을 위해 SqlScalar를 사용함. 쿼리에 반드시 limit 1을 사용해야 함.
          if (TConnection.SqlScalar(sql, pars) != null)
            return Ok(JSON.Serialize(tableInfo[0], Options.Default));
        }
        // Reached when no listed table had a matching row.
        return Ok<object>(null);
      }
      catch (Exception ex) {
        return Exception(ex);
      }
    }

    // PUT api/<controller>/5
    [BasicAuthenticationFilter]
    public async Task<IHttpActionResult> Put() {
      try {
        var req = await TWebApi.TWebUtil.RequestJson<RequestQuery>(Request);
        var sql = req.Sql.FillFormat();
        var pars = req.Pars.ToSqlPars();
        using (var reader = TConnection.SqlReader(sql, pars)) {
          var data = new List<string[]>();
          while (reader.Read()) {
            // Each row becomes a string array; a database NULL comes back as DBNull, whose
            // ToString gives an empty string.
            var values = new string[reader.FieldCount];
            for (var i = 0; i < reader.FieldCount; i++) {
              values[i] = reader.GetValue(i).ToString();
            }
            data.Add(values);
          }
          return TWebApi.TWebUtil.OkJson(data);
        }
      }
      catch (Exception ex) {
        return Exception(ex);
      }
    }

    // PUT api/<controller>/5
    [BasicAuthenticationFilter]
    public async Task<IHttpActionResult> Put2() {
      try {
        var req = await TWebApi.TWebUtil.RequestJson<RequestQuery>(Request);
        var sql = req.Sql.FillFormat();
        var pars = req.Pars.ToSqlPars();
        using (var reader = TConnection.SqlReader(sql, pars)) {
          var data = new List<string>();
          while (reader.Read()) {
            // Only the first column of each row is kept, and later columns are ignored.
            data.Add(reader.GetValue(0).ToString());
          }
          return Ok(JSON.Serialize(data, Options.Default));
        }
      }
      catch (Exception ex) {
        return Exception(ex);
      }
    }

    /// <summary>
    /// Request body for PutProgress; ProgressId names the progress entry that SetProgress updates
    /// while rows are read.
    /// </summary>
    public class RequestPutProgress {
      public string[] Pars { get; set; }
      public ulong ProgressId { get; set; }
      public string Sql { get; set; }
    }
    [Route("PUTPROGRESS")]
    [BasicAuthenticationFilter]
    // PUT api/<controller>/5
    public async Task<IHttpActionResult> PutProgress() {
      try {
        var req = await TWebApi.TWebUtil.RequestJson<RequestPutProgress>(Request);
        var sql = req.Sql.FillFormat();
        var pars = req.Pars.ToSqlPars();
        // Progress is set to zero before the query runs.
        AmsServerPage.SetProgress(req.ProgressId, 0, 0);
        using (var reader = TConnection.SqlReader(sql, pars)) {
          var queryColumValCount = reader.FieldCount;
          var data = new List<string[]>();
          // 쿼리 결과에서 처리된 행의 수를 저장하는 변수
          // 캐스팅이 많아지기 때문에 초기에 uint로 만들어 둠.
          uint n = 0u;
          // 테이블 행을 한줄씩 읽어옴
          while (reader.Read()) {
            // 처리된 행의 수를 증가시킴
            n++;
            // Progress is reported once every 100 rows, so a 250-row result reports at 100 and 200
            // before the final call after the loop.
            if (n % 100u == 0u) {
              // 현재 처리된 행의 수를 진행 상황으로 설정
              AmsServerPage.SetProgress(req.ProgressId, n);
            }
            var values = new string[queryColumValCount];
            for (var i = 0; i < queryColumValCount; i++) {
              values[i] = reader.GetValue(i).ToString();
            }
            // 각 행을 배열로 저장하고, 각 행의 각 열을 문자열로 변환하여 저장
            data.Add(values);
          }
          // This final call is made only when every row was read; if an exception is thrown, the
          // catch returns without it.
          AmsServerPage.SetProgress(req.ProgressId);
          return TWebApi.TWebUtil.OkJson(data);
        }
      }
      catch (Exception ex) {
        return Exception(ex);
      }
    }

    // PUT api/<controller>/5
    [BasicAuthenticationFilter]
    public async Task<IHttpActionResult> PutArray2d() {
      try {
        var req = await TWebApi.TWebUtil.RequestJson<RequestQuery>(Request);
        // The filled SQL is split on '|' and each part runs with the same parameters. "q1|q2"
        // returns two row lists, q1's rows first and then q2's.
        var queries = req.Sql.FillFormat().Split('|');
        var pars = req.Pars.ToSqlPars();
        var tables = new List<List<string[]>>();
        foreach (var v in queries) {
          using (var reader = TConnection.SqlReader(v, pars)) {
            var rows = new List<string[]>();
            while (reader.Read()) {
              var values = new string[reader.FieldCount];
              for (int i = 0; i < reader.FieldCount; i++) {
                values[i] = reader.GetValue(i).ToString();
              }
              rows.Add(values);
            }
            tables.Add(rows);
          }
        }
        return Ok(JSON.Serialize(tables, Options.Default));
      }
      catch (Exception ex) {
        return Exception(ex);
      }
    }

    // PUT api/<controller>/5
    [BasicAuthenticationFilter]
    public async Task<IHttpActionResult> PutArray1d() {
      try {
        var req = await TWebApi.TWebUtil.RequestJson<RequestQuery>(Request);
        var sql = req.Sql.FillFormat();
        var pars = req.Pars.ToSqlPars();
        using (var reader = TConnection.SqlReader(sql, pars)) {
          var fieldCount = reader.FieldCount;
          string[] values;
          // Only the first row is read; an empty result is serialized as an empty array rather
          // than null.
          if (reader.Read()) {
            values = new string[fieldCount];
            for (var i = 0; i < fieldCount; i++) {
              values[i] = reader.GetValue(i).ToString();
            }
          }
          else {
            values = Array.Empty<string>();
          }
          return Ok(JSON.Serialize(values, Options.Default));
        }
      }
      catch (Exception ex) {
        return Exception(ex);
      }
    }

    // PUT api/<controller>/5
    [BasicAuthenticationFilter]
    public async Task<IHttpActionResult> PutScalar() {
      try {
        var req = await TWebApi.TWebUtil.RequestJson<RequestQuery>(Request);
        var sql = req.Sql.FillFormat();
        var pars = req.Pars.ToSqlPars();
        var result = TConnection.SqlScalar(sql, pars);
        // A null scalar is returned as a null body, and any other value as its string form.
        if (result == null) return Ok<object>(null);
        return Ok(JSON.Serialize(result.ToString(), Options.Default));
      }
      catch (Exception ex) {
        return Exception(ex);
      }
    }

    /// <summary>
    /// Request body for PutIdFromField: table and column names plus the value to match.
    /// </summary>
    public class RequestPutIdFromField {
      public string Field { get; set; }
      public string TableName { get; set; }
      public string Value { get; set; }
    }
    [Route("PUTIDFROMFIELD")]
    // PUT api/<controller>/5
    public async Task<IHttpActionResult> PutIdFromField() {
      try {
        var req = await TWebApi.TWebUtil.RequestJson<RequestPutIdFromField>(Request);
        // Value is sent as a parameter, while the table and column names are placed in
        // backtick-quoted identifiers with each backtick doubled.
        var result = TConnection.SqlScalar($"SELECT `Id` FROM `{req.TableName?.Replace("`", "``")}` WHERE `{req.Field?.Replace("`", "``")}` = @Value LIMIT 1", new MySqlParameter("Value", MySqlDbType.String) { Value = req.Value });
        // Convert.ToUInt32 throws on a value it cannot convert, and the catch returns that error.
        // When no row matches, 0 is returned.
        if (result != null) return TWebApi.TWebUtil.OkJson(Convert.ToUInt32(result));
        else return TWebApi.TWebUtil.OkJson(0u);
      }
      catch (Exception ex) {
        return Exception(ex);
      }
    }
  }
}
