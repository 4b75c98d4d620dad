/*
 * Serves table and transaction-number requests: updating columns of a row by Id, deleting a row
 * after checking related tables, and allocating, registering or checking transaction numbers. Each
 * action reads its JSON body into the nested request class next to it and runs SQL on the shared
 * Conn. It returns Ok, usually with a Jil-serialized value, or Error if anything throws. Table and
 * column names go through SqlName before being placed into SQL text, while values go in as MySQL
 * parameters. The two allocation actions lock per transaction type and station through LocalLock,
 * checking under an upgradeable read lock and writing only under the upgraded write lock.
 */
namespace AmsServer.Controllers
{
  using Jil;
  using MySql.Data.MySqlClient;
  using System;
  using System.Text;
  using System.Threading.Tasks;
  using System.Web.Http;
  using TLibs;
  using TWebApi;

  public partial class TableController : ApiController
  {
    /// <summary>
    /// Sets one column of the row with the given Id. The field's Type indexes both
    /// TWebUtil.SqlDataTypes and TWebUtil.ParamValue, so the value converter and the MySQL type of
    /// ?x always come from the same entry.
    /// </summary>
    public async Task<IHttpActionResult> UpdateFieldAsync()
    {
      try
      {
        RequestUpdateFieldAsync para = await TWebUtil.RequestJson<RequestUpdateFieldAsync>(Request);
        int field_type = para.Par.Type;
        Conn.ExecSql($"UPDATE {SqlName(para.TableName)} SET {SqlName(para.Par.Name)}=?x WHERE Id={para.Id}",
          TConnection.Par("?x", TWebUtil.SqlDataTypes[field_type], TWebUtil.ParamValue[field_type](para.Par.Value)));
        return Ok();
      }
      catch (Exception e)
      {
        return Error(e);
      }
    }

    public class RequestUpdateFieldAsync
    {
      public string TableName { get; set; }
      public long Id { get; set; }
      public ParPairF Par { get; set; }
    }

    /// <summary>
    /// Sets several columns of one row in a single UPDATE, so all of the pairs are written together
    /// in one statement.
    /// </summary>
    public async Task<IHttpActionResult> UpdateFieldsAsync()
    {
      try
      {
        RequestUpdateFieldsAsync para = await TWebUtil.RequestJson<RequestUpdateFieldsAsync>(Request);
        // Each name goes through SqlName before PickPars builds the SET text; the values SqlName
        // returns are not kept.
        Array.ForEach(para.Pars, p => SqlName(p.Name));
        // Start 0 and count Pars.Length make PickPars cover every pair. It returns the parameters
        // and the SET list that is placed into the UPDATE below.
        TConnection.PickPars(para.Pars, 0, para.Pars.Length, 0, out MySqlParameter[] pars, out StringBuilder updates);
        Conn.ExecSql($"UPDATE {SqlName(para.TableName)} SET {updates} WHERE Id={para.Id}", pars);
        return Ok();
      }
      catch (Exception e)
      {
        return Error(e);
      }
    }

    public class RequestUpdateFieldsAsync
    {
      public string TableName { get; set; }
      public long Id { get; set; }
      public ParPairF[] Pars { get; set; }
    }

    /// <summary>
    /// Runs in this order: refuse if a related table still has a matching record, run the optional
    /// before-hook, delete, run the optional after-SQL, log, then return the number of rows
    /// deleted.
    /// </summary>
    [BasicAuthenticationFilter]
    public async Task<IHttpActionResult> DeleteRecordAsync()
    {
      try
      {
        RequestDeleteRecordAsync para = await TWebUtil.RequestJson<RequestDeleteRecordAsync>(Request);

        // TranTables defaults to empty, so requests that don't send it skip the related-record
        // check.
        if (para.TranTables.Length > 0)
        {
          MySqlParameter p_id = TConnection.Par("id", MySqlDbType.Int64, para.Id);

          // Entries are '|'-separated and each is split on '^'. For "Orders^x" (two parts) the
          // condition uses the request's TableName; for a bare "Orders" (one part) it uses
          // "Orders" itself.
          foreach (string trantb_cond in para.TranTables.Split('|'))
          {
            string[] tcond = trantb_cond.Split('^');
            string later_table_name = tcond.Length == 2 ? para.TableName : tcond[0];
            // A match stops the request with an Ok message naming the table. Nothing is deleted,
            // and the caller gets a string instead of a count.
            if (Conn.ExecScalar($"SELECT * FROM {SqlName(tcond[0])} WHERE {SqlName(later_table_name)}.Id AND {para.TranCond} LIMIT 1", p_id) != null)
              return Ok(Jil.JSON.Serialize($"{tcond[0]} record exists", Op.SerializationOptions));
          }
        }

        // The enum value is the index into TableOpHooks.Dels; None skips the hook.
        if (para.BeforeDelete != TrafficLogic.TableOpHook.None)
          TrafficLogic.TableOpHooks.Dels[(int)para.BeforeDelete](Conn, para.Id);

        // Cond is appended directly after the Id test, so a non-empty Cond must begin with its own
        // connector, for example " AND ...". Only the affected-row count is kept.
        Conn.ExecSql($"DELETE FROM {SqlName(para.TableName)} WHERE Id={para.Id}{para.Cond}", out long _, out int delete_num);

        // ExecAfter indexes DelExecAfters.Sqls; the chosen entry runs with ExecPars inside a
        // BeginCommit transaction for this Id.
        if (para.ExecAfter != TrafficLogic.DelExecAfter.None)
          TrafficLogic.DelExecAfters.Sqls[(int)para.ExecAfter](Conn, para.ExecPars, 300, SqlTranType.BeginCommit, para.Id);

        Conn.Log(para.UserId, para.UserType, para.ActForm, (byte)TEvent.DataDel, $"Id={para.Id} {para.ActInfo}");

        // The count is 0 when no row matched both Id and Cond.
        return Ok(Jil.JSON.Serialize(delete_num, Op.SerializationOptions));
      }
      catch (Exception e)
      {
        return Error(e);
      }
    }

    public class RequestDeleteRecordAsync
    {
      public string TableName { get; set; }
      public long Id { get; set; }
      /// <summary>
      /// These defaults make every optional step off when its JSON field is absent.
      /// </summary>
      public string TranTables { get; set; } = "";
      public string TranCond { get; set; } = "";
      public TrafficLogic.TableOpHook BeforeDelete { get; set; } = TrafficLogic.TableOpHook.None;
      public string Cond { get; set; } = "";
      public TrafficLogic.DelExecAfter ExecAfter { get; set; } = TrafficLogic.DelExecAfter.None;
      public Tuple<string, MySqlDbType, object>[] ExecPars { get; set; } = null;
      public string UserId { get; set; }
      public TrafficLogic.Operator.Type UserType { get; set; }
      public TrafficLogic.StationForm ActForm { get; set; }
      public string ActInfo { get; set; }
    }

    /// <summary>
    /// Registers a caller-chosen TranNo by inserting it and returns the new row's Id. The lock key
    /// pads the type to 3 digits and the station to 5, so TranType 7 and StationId 42 give
    /// "TranNo-00700042".
    /// </summary>
    public async Task<IHttpActionResult> ApplyTranIdAsync()
    {
      try
      {
        RequestApplyTranId para = await TWebUtil.RequestJson<RequestApplyTranId>(Request);
        MySqlParameter station = TConnection.Par("@StationId", MySqlDbType.UInt32, para.StationId), user = TConnection.Par("@User", MySqlDbType.String, para.User), trans = TConnection.Par("@TranNo", MySqlDbType.UInt32, para.TranNo);

        uint lock_id = LocalLock.UpgradeableReadLock("TranNo-" + para.TranType.ToString().PadLeft(3, '0') + para.StationId.ToString().PadLeft(5, '0'), lk =>
        {
          // An empty StationField means the check and the insert are not scoped to a station.
          string station_cond = para.StationField.Length == 0 ? string.Empty : " AND " + SqlName(para.StationField) + "=@StationId";
          // 0 is the "already exists" marker that is turned into BadResult after the lock returns.
          if (Conn.ExecScalar($"SELECT Id FROM {SqlName(para.TranTable)} WHERE {SqlName(para.TranField)}=@TranNo{station_cond}", station, trans) != null)
            return 0u;

          // The write lock is taken only after the existence check fails, so concurrent checks for
          // the same key don't block each other.
          using (lk.UpgradeToWriteLock())
          {
            // With StationField "Stn", filter_op and filter_cond join into ", Stn=@StationId" at
            // the end of the SET list.
            string filter_op = para.StationField.Length == 0 ? string.Empty : ", " + SqlName(para.StationField);
            string filter_cond = para.StationField.Length == 0 ? string.Empty : "=@StationId";
            Conn.ExecSql($"INSERT INTO {SqlName(para.TranTable)} SET {SqlName(para.TranField)}=@TranNo, User=@User{filter_op}{filter_cond}", out long tran_id, out _, trans, station, user);
            return (uint)tran_id;
          }
        });
        if (lock_id == 0)
          return BadResult($"TranNo {para.TranNo} already exist, rebuild needed?");

        return Ok(Jil.JSON.Serialize(lock_id, Op.SerializationOptions));
      }
      catch (Exception e)
      {
        return Error(e);
      }
    }

    public class RequestApplyTranId
    {
      public int StationId { get; set; }
      public short TranType { get; set; }
      public string User { get; set; }
      public uint TranNo { get; set; }
      public string TranTable { get; set; }
      public string TranField { get; set; }
      public string StationField { get; set; }
    }

    /// <summary>
    /// Allocates the next number for a TranType (per station when StationField is set) from the
    /// counter table TranIdMan. If TranIdMan holds 41 and TranTable has no row with 41, it returns
    /// 41 without writing. If 41 is already used, it stores and returns 42.
    /// </summary>
    public async Task<IHttpActionResult> ApplyTranNoAsync()
    {
      try
      {
        RequestApplyTranNo para = await TWebUtil.RequestJson<RequestApplyTranNo>(Request);
        MySqlParameter ttype = TConnection.Par("@TranType", MySqlDbType.Int16, para.TranType), station = TConnection.Par("@StationId", MySqlDbType.UInt32, para.StationId), user = TConnection.Par("@User", MySqlDbType.String, para.User), tran_no_par = TConnection.Par("@TranNo", MySqlDbType.UInt32, 1);
        uint lock_id = LocalLock.UpgradeableReadLock("TranNo-" + para.TranType.ToString().PadLeft(3, '0') + para.StationId.ToString().PadLeft(5, '0'), lk =>
        {
          string station_cond = para.StationField.Length == 0 ? string.Empty : " AND " + SqlName(para.StationField) + "=@StationId";
          object res = Conn.ExecScalar($"SELECT TranNo FROM TranIdMan WHERE TranType=@TranType{station_cond}", ttype, station, user);

          // With no counter row, res is null and control goes straight to the write path.
          if (res != null)
          {
            uint tran_no = Convert.ToUInt32(res);
            tran_no_par.Value = tran_no;

            // Only TranTable's TranNo column is checked here.
            if (Conn.ExecScalar($"SELECT Id FROM {SqlName(para.TranTable)} WHERE TranNo=@TranNo{station_cond}", tran_no_par, station) == null)
              return tran_no;
            // TranNo already taken, abandon it, therefore, the actual sequence will not be exactly consistant to the order which the document be created
          }

          using (lk.UpgradeToWriteLock())
          {
            // Re-reads the counter under the write lock with FOR UPDATE. Convert.ToUInt32 of a
            // null result gives 0, so a new TranType starts at 1.
            uint use_no = Convert.ToUInt32(Conn.ExecScalar($"SELECT TranNo FROM TranIdMan WHERE TranType=@TranType{station_cond} FOR UPDATE", ttype, station)) + 1;
            string filter_op = para.StationField.Length == 0 ? string.Empty : ", " + SqlName(para.StationField);
            string filter_cond = para.StationField.Length == 0 ? string.Empty : "=@StationId";
            tran_no_par.Value = use_no;
            // REPLACE INTO writes the new counter value whether or not a row for this key already
            // exists.
            Conn.ExecSql($"REPLACE INTO TranIdMan SET TranType=@TranType, TranNo=@TranNo, User=@User{filter_op}{filter_cond}", ttype, station, user, tran_no_par);

            return use_no;
          }
        });

        return Ok(Jil.JSON.Serialize(lock_id, Op.SerializationOptions));
      }
      catch (Exception e)
      {
        return Error(e);
      }
    }

    public class RequestApplyTranNo
    {
      public int StationId { get; set; }
      public short TranType { get; set; }
      public string User { get; set; }
      public string TranTable { get; set; }
      public string TranField { get; set; }
      public string StationField { get; set; }
    }

    /// <summary>
    /// Both outcomes are success responses: the body is "OK" when a matching row exists and empty
    /// otherwise, so callers must read the body to tell them apart.
    /// </summary>
    public async Task<IHttpActionResult> TranNoExistAsync()
    {
      try
      {
        RequestTranNoExist para = await TWebUtil.RequestJson<RequestTranNoExist>(Request);
        MySqlParameter p_station = TConnection.Par("@StationId", MySqlDbType.UInt32, para.StationId), p_tran_no = TConnection.Par("@TranNo", MySqlDbType.UInt32, para.TranNo);
        string station_cond = para.StationField.Length == 0 ? string.Empty : " AND " + SqlName(para.StationField) + "=@StationId";

        if (Conn.ExecScalar($"SELECT {SqlName(para.TranField)} FROM {SqlName(para.TranTable)} WHERE {SqlName(para.TranField)}=@TranNo{station_cond} LIMIT 1", p_station, p_tran_no) != null)
          return Ok("OK");

        return Ok();
      }
      catch (Exception e)
      {
        return Error(e);
      }
    }

    public class RequestTranNoExist
    {
      public int StationId { get; set; }
      public short TranType { get; set; }
      public string User { get; set; }
      public uint TranNo { get; set; }
      public string TranTable { get; set; }
      public string TranField { get; set; }
      public string StationField { get; set; }
    }

  }

}
