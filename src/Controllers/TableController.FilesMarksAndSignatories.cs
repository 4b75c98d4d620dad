/*
 * Serves HTTP endpoints that locate and return stored files, report download progress, stamp
 * marker values on table rows, count child accounts and save or load signatory lists. Each
 * endpoint parses a JSON request body into one of the nested request classes and then runs its
 * work against the shared Connection. Each endpoint catches any exception and returns it through
 * GetStdResp. The mark endpoints build one UPDATE statement and reuse a single parameter array
 * across rows. Signatory saving deletes the existing rows and then re-adds them inside a
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using TableName;
using TFileUtil;
using TTendUtil;
using TServerUtil;
using TServerHelper;
using MySqlHelper = TServerHelper.MySqlHelper;
using TWebApi;
using TLibs;
using SimpleTableRepo;
using Jil;
using System.IO;
using System.Drawing;
using MySql.Data.MySqlClient;

namespace AmsServer.Controllers
{
	public partial class TableController : ApiController
	{
		/// <summary>
		/// One row for MarkTimes, where Checked equal to 1 stamps the current time and any other
		/// value writes 0.
		/// </summary>
		class IdCheckedItem
		{
			public uint Id { get; set; }
			public int Checked { get; set; }
		}
		/// <summary>
		/// Its five location fields go to TFileManager.StorageFilePath in the order SaveFolder,
		/// Database, ImageTable, ImageId, FileName.
		/// </summary>
		class RequestStoredFile : TWebApi.TWebUtil.RequestMsg
		{
			public string SaveFolder { get; set; }
			public string Database { get; set; }
			public string ImageTable { get; set; }
			public uint ImageId { get; set; }
			public string FileName { get; set; }
		}
		class RequestRenameFile : TWebApi.TWebUtil.RequestMsg
		{
			public string TableName { get; set; }
			public string FileNameField { get; set; }
			public string OldFileName { get; set; }
			public string NewFileName { get; set; }
			public string RenameFileFromFolder { get; set; }
			public string RenameFileToFolder { get; set; }
		}
		class RequestMarkValue7: TWebApi.TWebUtil.RequestMsg
		{
			public string TableName { get; set; }
			public string Field { get; set; }
			public string User { get; set; }
			public string UserField { get; set; }
			public int Value { get; set; }
			public uint[] IdArr { get; set; }
		}
		class RequestMarkTimes: TWebApi.TWebUtil.RequestMsg
		{
			public string TableName { get; set; }
			public string Field { get; set; }
			public string User { get; set; }
			public string UserField { get; set; }
			public IdCheckedItem[] Items { get; set; }
		}
		class RequestCountSubAccts7: TWebApi.TWebUtil.RequestMsg
		{
			public int Parent { get; set; }
			public string TableName { get; set; }
		}
		class RequestSaveSignatories7: TWebApi.TWebUtil.RequestMsg
		{
			public string UserId { get; set; }
			public string UserType { get; set; }
			public string ActForm { get; set; }
			/// <summary>
			/// Each inner array is read by position, with indexes 1 to 4 holding Name1, Name2,
			/// Position and the review-or-audit flag as text.
			/// </summary>
			public string [][] Data { get; set; }
		}
		class RequestGetSignatories7: TWebApi.TWebUtil.RequestMsg
		{
			public string UserId { get; set; }
			public string UserType { get; set; }
			public string ActForm { get; set; }
		}
		class Signatory
		{
			public uint No { get; set; }
			public string Name1 { get; set; }
			public string Name2 { get; set; }
			public string Position { get; set; }
		}
		/// <summary>
		/// Doubles every backtick so the name can sit between backticks in SQL, so "a`b" becomes
		/// "a``b". A null name is returned as null.
		/// </summary>
		static string QuoteName(string Name)
		{
			return Name == null ? Name : Name.Replace("`", "``");
		}
		/// <summary>
		/// Returns only the resolved storage path, serialized as a JSON string, without reading the
		/// file.
		/// </summary>
		public async Task<IHttpActionResult> RetrieveFile()
		{
			try
			{
				RequestStoredFile Req = await TWebApi.TWebUtil.RequestJson<RequestStoredFile>(Request);
				String FilePath = TFileManager.StorageFilePath(Connection, Req.SaveFolder, Req.Database, Req.ImageTable, Req.ImageId, Req.FileName);
				return Ok(Jil.JSON.Serialize(FilePath, Options.ISO8601));
			}
			catch (System.Exception e)
			{
				return GetStdResp(e);
			}
		}
		public async Task<IHttpActionResult> GetFile()
		{
			try
			{
				RequestStoredFile Req = await TWebApi.TWebUtil.RequestJson<RequestStoredFile>(Request);
				String FilePath = TFileManager.StorageFilePath(Connection, Req.SaveFolder, Req.Database, Req.ImageTable, Req.ImageId, Req.FileName);
				// An empty path means the file was not resolved, and the caller gets null instead
				// of an error.
				if (FilePath.Length == 0)
				{
					return Ok((object)null);
				}
				else
				{
					byte[] TheFile = System.IO.File.ReadAllBytes(FilePath);
					// The response is a three-string array: width, height, then the Base64 bytes,
					// so a 640 by 480 image gives ["640","480",...].
					System.Drawing.Size Sz = BitmapSize.Get(TheFile);
					return Ok(new string[] { Sz.Width.ToString(), Sz.Height.ToString(), Base64.Encode(TheFile) });
				}
			}
			catch (System.Exception e)
			{
				return GetStdResp(e);
			}
		}
		public async Task<IHttpActionResult> DonwloadMonitor()
		{
			try
			{
				// Looks up the progress record keyed by the raw request body text.
				TWebUtil.ProgressRec Rec = TWebUtil.DownloadProgress(TWebUtil.BodyString(await Request.Content.ReadAsStringAsync()));
				// With no record the answer is "0%". Otherwise it is Index and MaxIndex joined by
				// a percent sign, so Index 3 of MaxIndex 10 gives "3%10".
				return Ok(Rec == null ? "0%" : Rec.Index.ToString() + "%" + Rec.MaxIndex);
			}
			catch (System.Exception e)
			{
				return GetStdResp(e);
			}
		}
		public async Task<IHttpActionResult> MarkValue7()
		{
			try
			{
				RequestMarkValue7 Req = await TWebApi.TWebUtil.RequestJson<RequestMarkValue7>(Request);

				// The Id parameter is created as 0 and overwritten for each row before every
				// execute.
				MySqlParameter[] Params = new MySqlParameter[] {
					MySqlHelper.CreateParameter("Id", MySqlDbType.Int32, 0),
					MySqlHelper.CreateParameter("Value", MySqlDbType.Int32, Req.Value),
					MySqlHelper.CreateParameter("User", MySqlDbType.String, Req.User)
				};
				// The table and column names go into the SQL text through QuoteName, while the
				// values travel as parameters.
				string Sql = StringUtil.Concat(
					"Update `", QuoteName(Req.TableName), "` Set `", QuoteName(Req.Field), "` = @Value, `",
					QuoteName(Req.UserField), "` = @User Where Id = @Id");
				// Runs one UPDATE per id with the same Value and User. An empty IdArr updates
				// nothing and still returns null.
				foreach (uint Id in Req.IdArr)
				{
					Params[0].Value = Id;
					MySqlHelper.Execute(Connection, Sql, Params);
				}
				return Ok((object)null);
			}
			catch (System.Exception e)
			{
				return GetStdResp(e);
			}
		}
		public async Task<IHttpActionResult> MarkTimes()
		{
			try
			{
				RequestMarkTimes Req = await TWebApi.TWebUtil.RequestJson<RequestMarkTimes>(Request);
				// Takes one Unix timestamp from the server's local clock, so every checked row in
				// this request gets the same time.
				int tm = (int)ClientAppUtil.DateTimeToUnixTime(ServerAppUtil.LocalDateTimeNow());
				MySqlParameter[] Params = new MySqlParameter[] {
					MySqlHelper.CreateParameter("Id", MySqlDbType.Int32, 0),
					MySqlHelper.CreateParameter("Value", MySqlDbType.Int32, 0),
					MySqlHelper.CreateParameter("User", MySqlDbType.String, Req.User)
				};
				string Sql = StringUtil.Concat(
					"Update `", QuoteName(Req.TableName), "` Set `", QuoteName(Req.Field), "` = @Value, `",
					QuoteName(Req.UserField), "` = @User Where Id = @Id");
				foreach (IdCheckedItem Rec in Req.Items)
				{
					Params[0].Value = Rec.Id;
					// For example, items {Id 5, Checked 1} and {Id 6, Checked 0} stamp row 5 with
					// tm and reset row 6 to 0.
					Params[1].Value = (Rec.Checked == 1 ? tm : 0);
					MySqlHelper.Execute(Connection, Sql, Params);
				}
				// The reported count is the number of items sent in the request.
				return Ok(Jil.JSON.Serialize(Req.Items.Length + " Rows Updated", Options.ISO8601));
			}
			catch (System.Exception e)
			{
				return GetStdResp(e);
			}
		}
		public async Task<IHttpActionResult> CountSubAccts7()
		{
			try
			{
				RequestCountSubAccts7 Req = await TWebApi.TWebUtil.RequestJson<RequestCountSubAccts7>(Request);
				// Parent 0 returns a count of 0 without querying the table.
				if (Req.Parent == 0)
				{
					return Ok(Jil.JSON.Serialize(0, Options.ISO8601));
				}
				TConnection Conn = Connection;
				String Sql = StringUtil.Concat("Select Count(*) From `", QuoteName(Req.TableName), "`Where ParentAcct = @Parent");
				MySqlParameter[] Params = new MySqlParameter[] {
					MySqlHelper.CreateParameter("Parent", MySqlDbType.Int32, Req.Parent),
				};
				object obj = MySqlHelper.ExecuteScalar(Conn, Sql, Params);
				// Convert.ToInt32 turns the driver's scalar result into an int before it is
				// serialized.
				return Ok(Jil.JSON.Serialize(Convert.ToInt32(obj), Options.ISO8601));
			}
			catch (System.Exception e)
			{
				return GetStdResp(e);
			}
		}
		public async Task<IHttpActionResult> SaveSignatories7()
		{
			MySqlConnection Con = null;
			try
			{
				RequestSaveSignatories7 Req = await TWebApi.TWebUtil.RequestJson<RequestSaveSignatories7>(Request);
				// The three key parameters are shared by the delete call and every insert call.
				// The others are refilled for each row.
				MySqlParameter ParamUserId = MySqlHelper.CreateParameter("UserId", MySqlDbType.String, Req.UserId);
				MySqlParameter ParamUserType = MySqlHelper.CreateParameter("UserType", MySqlDbType.String, Req.UserType);
				MySqlParameter ParamActForm = MySqlHelper.CreateParameter("ActForm", MySqlDbType.String, Req.ActForm);
				MySqlParameter ParamNo = MySqlHelper.CreateParameter("No", MySqlDbType.Int32, 0);
				MySqlParameter ParamName1 = MySqlHelper.CreateParameter("Name1", MySqlDbType.String, string.Empty);
				MySqlParameter ParamName2 = MySqlHelper.CreateParameter("Name2", MySqlDbType.String, string.Empty);
				MySqlParameter ParamPos = MySqlHelper.CreateParameter("Position", MySqlDbType.String, string.Empty);
				MySqlParameter ParamReviewOrAudit = MySqlHelper.CreateParameter("ReviewOrAudit", MySqlDbType.Int32, 0);

				Con = (MySqlConnection)Connection;
				MySqlTransaction Tran = Con.BeginTransaction();
				// Removes all signatories for this user, type and form first, so the loop below
				// rebuilds the full list instead of merging into it.
				MySqlHelper.Execute(Con, "CALL Sp_Business_SignatoryDel(@UserId, @UserType, @ActForm)",
					ParamUserId, ParamUserType, ParamActForm);
				string[][] Data = Req.Data;
				for (int i = 0; i < Data.Length; i++)
				{
					// No is the zero-based row position, so two rows are saved with No 0 and 1.
					// Element 0 of each row is not read.
					ParamNo.Value = i;
					ParamName1.Value = Data[i][1];
					ParamName2.Value = Data[i][2];
					ParamPos.Value = Data[i][3];
					// The fifth element is parsed to an integer by ConversionUtil.StringToInt.
					ParamReviewOrAudit.Value = ConversionUtil.StringToInt(Data[i][4]);
					MySqlHelper.Execute(Con, "CALL Sp_Business_SignatoryUpd(@UserId, @UserType, @ActForm, @No, @Name1, @Name2, @Position, @ReviewOrAudit)",
						ParamUserId, ParamUserType, ParamActForm, ParamNo, ParamName1, ParamName2, ParamPos, ParamReviewOrAudit);
				}
				// Commits only after the delete and every insert have run. An exception before
				// this skips the commit and goes to GetStdResp.
				Tran.Commit();
				return Ok((object)null);
			}
			catch (System.Exception e)
			{
				return GetStdResp(e);
			}
			finally
			{
				// Closes the connection whether the save succeeded or failed. The null check
				// covers a failure before Con was assigned.
				Con?.Close();
			}
		}
		public async Task<IHttpActionResult> GetSignatories7()
		{
			try
			{
				List<Signatory> Outp = new List<Signatory>();
				RequestGetSignatories7 Req = await TWebApi.TWebUtil.RequestJson<RequestGetSignatories7>(Request);
				MySqlParameter ParamUserId = MySqlHelper.CreateParameter("UserId", MySqlDbType.String, Req.UserId);
				MySqlParameter ParamUserType = MySqlHelper.CreateParameter("UserType", MySqlDbType.String, Req.UserType);
				MySqlParameter ParamActForm = MySqlHelper.CreateParameter("ActForm", MySqlDbType.String, Req.ActForm);
				TConnection Conn = Connection;
				// Ordering by No returns the signatories in the same sequence in which
				// SaveSignatories7 numbered them.
				String sSql = @"Select `No`, `Name1`, `Name2`, `Position` From signatories Where UserId = @UserId And UserType = @UserType And ActForm = @ActForm Order By `No`";
				MySqlDataReader MyReader = MySqlHelper.ExecuteReader((MySqlConnection)Conn, sSql, ParamUserId, ParamUserType, ParamActForm);
				while (MyReader.Read())
				{
					// Each text column is read with ToString and No is converted to uint to fill a
					// Signatory.
					Outp.Add(new Signatory { No = Convert.ToUInt32(MyReader["No"]), Name1 = MyReader["Name1"].ToString(), Name2 = MyReader["Name2"].ToString(), Position = MyReader["Position"].ToString() });
				}
				MyReader.Close();
				// Serializes the list as JSON. When nothing matches, the list is empty rather than
				// null.
				return Ok(Jil.JSON.Serialize(Outp, Options.ISO8601));
			}
			catch (System.Exception e)
			{
				return GetStdResp(e);
			}
		}
	}
}
