using Jil;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using TLibs;
using TWebApi;

namespace AmsServer.Controllers
{
    public partial class TableController : ApiController
    {
        public struct IdCheckedRec
        {
            public uint Id;
            public byte Checked;
        }

        /// <summary>
        /// One printed signatory line; these field names become the JSON keys the client reads.
        /// </summary>
        public struct NoNamePosition
        {
            public byte No;
            public string Name;
            public string Position;
            public string Heading;
            public ushort Width;
        }

        public async Task<IHttpActionResult> GetSignatories8()
        {
            try
            {
                var rqst = await TWebUtil.RequestJson<RequestGetSignatories>(Request);

                var userId = new MySqlParameter("?_userId", MySqlDbType.UInt32) { Value = rqst.UserId };

                var userType = new MySqlParameter("?_userType", MySqlDbType.Byte) { Value = rqst.UserType };

                var actForm = new MySqlParameter("?_actForm", MySqlDbType.Byte) { Value = rqst.ActForm };

                var noNamePosition = new List<NoNamePosition>();

                using (MySqlDataReader reader = Rdb.ExecuteReader
                (
                    "SELECT * FROM no_name_position_view WHERE user_id = ?_userId AND user_type = ?_userType AND act_form = ?_actForm",
                    userId, userType, actForm
                ))
                {
                    // Columns are read by position 0 to 4, so the view must keep that order. A
                    // NULL in any of them throws and is answered by ExceptionError.
                    while(reader.Read())
                    {
                        noNamePosition.Add(new NoNamePosition
                        {
                            No = reader.GetByte(0),
                            Name = reader.GetString(1),
                            Position = reader.GetString(2),
                            Heading = reader.GetString(3),
                            Width = reader.GetUInt16(4)
                        });
                    }
                }

                // Ok encodes the serialized string again, so clients get JSON text inside a JSON
                // string.
                return Ok(Jil.JSON.Serialize(noNamePosition));
            }
            catch (Exception ex) { return ExceptionError(ex); }
        }

        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> GetCode()
        {
            try
            {
                var rqst = await TWebUtil.RequestJson<RequestNewCode>(Request);
                
                var prefix = rqst.Prefix;

                var pId = SqlName($"{prefix}_id");

                var paramCodeCheck = new MySqlParameter("?_codeCheck", MySqlDbType.VarChar) { Value = string.Empty };

                // With no ORDER BY this takes whichever code of that length comes first, not the
                // highest. From HE001, HE002 and HE004 it starts at 1 and answers HE003.
                var id = Rdb.ExecuteScalar($"SELECT {pId} FROM {SqlName(rqst.TableName)} WHERE {rqst.Cond} AND LENGTH({pId}) = {prefix.Length + rqst.Digits}", paramCodeCheck);

                // No code of that length gives 0, so the answer is the prefix plus 1, padded
                // (HQ0001 for 4 digits). A tail that is not digits throws FormatException.
                uint idNum = (id == null) ? 0 : Convert.ToUInt32(id.ToString().Substring(prefix.Length));

                string codeCheck = string.Empty;

                object existS;

                do
                {
                    // PadLeft never cuts, so after HE999 at 3 digits comes HE1000.
                    codeCheck = prefix + (++idNum).ToString().PadLeft(rqst.Digits, '0');

                    paramCodeCheck.Value = codeCheck;

                    existS = Rdb.ExecuteScalar($"SELECT * FROM {SqlName(rqst.TableName)} WHERE {rqst.Cond} AND {pId} = ?_codeCheck", paramCodeCheck);

                } while (existS != null);

                return Ok(Jil.JSON.Serialize(codeCheck));
            }
            catch (Exception ex) { return ExceptionError(ex); }
        }
    }
}
