/*
 * Defines the JSON request shapes that the table endpoints accept, and implements several read
 * endpoints against MySQL. Each endpoint follows one pattern: it builds SQL from constant
 * fragments and request fields, runs a reader on TableController.Db, turns the first row into a
 * string array and serializes it, then closes the reader in finally. The private workers ignore
 * their argument and deserialize the request body themselves. A missing row gives a null Ok body,
 * except in the code search, which answers NotFound. Any exception becomes the response through
 * ExceptionResult, and the public Login2 and SearchId2 methods only delegate to their workers.
 */
using Jil;
using MySql.Data.MySqlClient;
using AmsServer.Libs;
using TLibs;
using TWebApi;
using System;
using System.Web.Http;
using System.Threading.Tasks;
using PrivaVan.AmsServer.Libs;
using System.Data;
using A;

namespace AmsServer.Controllers
{
    public partial class TableController : ApiController
    {
        #region Classes
        public partial class RequestSearchNext
        {
        }

        /// <summary>
        /// Request bodies are plain field holders that are filled by name from the client's JSON,
        /// so renaming a field changes the wire format.
        /// </summary>
        public class RequestSearchLike
        {
            public string TableName;
            public string Field;
            public string Value;
            public byte[] Sql;
            public string OtherFields;
            public byte IsWhere;
            public string Cond;
            public RequestParam[] Pars;
        }

        public class RequestChangePassword
        {
            public string TableName;
            public string PpField;
            public uint UserId;
            public string OldPp;
            public string NewPp;
            public string Retype;
        }

        public class RequestNewRecord
        {
            public string TableName;
            public RequestParam[] Pars;
            public short UniqIndex;
            public string UniqCond;
            public byte ExecAfter;
            public short ExecPar;
            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string ActInfo;
        }

        public class RequestUpdateRecord
        {
            public string TableName;
            public string Field;
            public uint Id;
            public string Cond;
            public RequestParam[] Pars;
            public short UniqIndex;
            public string UniqCond;
            public byte ExecAfter;
            public short ExecPar;
            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string ActInfo;
        }

        public class RequestUpdateField
        {
            public string TableName;
            public uint Id;
            public RequestParam Par;
        }

        public class RequestUpdateFields
        {
            public string TableName;
            public uint Id;
            public RequestParam[] Pars;
        }

        public class RequestDeleteRecord
        {
            public string TableName;
            public string TranTables;
            public string TranCond;
            public uint Id;
            public string Cond;
            public byte BeforeDelete;
            public byte ExecAfter;
            public RequestParam[] ExecPars;
            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string ActInfo;
        }

        public class RequestNewTranId
        {
            public string TranTable;
            public byte TranType;
            public string TranField;
            public uint TranNo;
            public string StationField;
            public ushort StationId;
            public ushort User;
        }

        public class RequestNewTranNo
        {
            public string TranTable;
            public byte TranType;
            public string TranField;
            public string StationField;
            public ushort StationId;
            public ushort User;
        }

        public class RequestTranExist
        {
            public string Field;
            public string TranTables;
            public string Cond;
            public uint Id;
        }

        public class RequestQuery
        {
            public byte[] Sql;
            public RequestParam[] Pars;
        }

        public class RequestQueryProgress
        {
            public byte[] Sql;
            public RequestParam[] Pars;
            public int ProgressId;
        }

        public class RequestIdFromField
        {
            public string TableName;
            public string Field;
            public string Value;
        }

        public class RequestFieldFromId
        {
            public string TableName;
            public string Field;
            public uint Id;
        }

        public class RequestFieldsFromId
        {
            public string TableName;
            public string Fields;
            public uint Id;
        }

        public class RequestIdCheckExist
        {
            public string Table;
            public string Cond;
        }

        public class RequestIdName
        {
            public string TableName;
            public string Name;
            public bool AutoCode;
        }

        public class RequestNonQuery
        {
            public byte[] Sql;
            public RequestParam[] Pars;
            public byte Multiple;
            public byte ExecAfter;
            public short ExecPar;
            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string ActInfo;
        }

        public class RequestRetrieveFile
        {
            public string SaveFolder;
            public string Database;
            public string ImageTable;
            public uint ImageId;
            public string FileName;
        }

        public class RequestMarkValue
        {
            public string TableName;
            public string Field;
            public byte Value;
            public string UserField;
            public ushort User;
            public uint[] IdArr;
        }

        public class RequestMarkTime
        {
            public string TableName;
            public string Field;
            public string UserField;
            public ushort User;
            public IdCheckedRec[] Items;
        }

        public class RequestCountSubAccts
        {
            public string TableName;
            public ushort Parent;
        }

        public class RequestSaveSignatories
        {
            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string[][] Data;
        }

        public class RequestGetSignatories
        {
            public uint UserId;
            public byte UserType;
            public byte ActForm;
        }

        public class RequestNewCode
        {
            public string TableName;
            public string Prefix;
            public byte Digits;
            public string Cond;
        }
        #endregion

        #region Get
        /// <summary>
        /// Reads one row from a fixed query and returns its first two columns, decompressed and
        /// trimmed, plus the current database name. The fourth array slot is left null, and with no
        /// row the body is null.
        /// </summary>
        public async Task<IHttpActionResult> GetIdBarcodeExist()
        {
            TLibs.TConnection db = null;
            MySql.Data.MySqlClient.MySqlDataReader r = null;

            try
            {
                db = TableController.Db;

                r = db.ExecuteReader(F._v4349);

                if (r.Read())
                {
                    string[] ar = new string[4];
                    ar[0] = r.UnzipToString(0).TrimEnd().Trim();
                    ar[1] = r.UnzipToString(1).TrimEnd().Trim();
                    ar[2] = TLibs.TApp.Database;
                    return TWebUtil.OkJson<string[]>(ar);
                }
                else
                {
                    return Ok<object>(null);
                }

            }
            catch (Exception ex)
            {
                return ExceptionResult(ex);
            }
            finally
            {
                // r stays null when ExecuteReader throws, so only a reader that was actually
                // opened gets closed.
                if (r != null)
                    db.CloseReader(r);
            }
        }

        /// <summary>
        /// Works like GetIdBarcodeExist, but the query text embeds the database name between two
        /// constant fragments, and the fourth slot is filled from a third compressed column.
        /// </summary>
        public async Task<IHttpActionResult> GetIdFaceExist()
        {
            TLibs.TConnection db = null;
            MySql.Data.MySqlClient.MySqlDataReader r = null;

            try
            {
                db = TableController.Db;

                r = db.ExecuteReader(F._v4416 + TLibs.TApp.Database + F._v4531);

                if (r.Read())
                {
                    string[] ar = new string[4];
                    ar[0] = r.UnzipToString(0).TrimEnd().Trim();
                    ar[1] = r.UnzipToString(1).TrimEnd().Trim();
                    ar[2] = TLibs.TApp.Database;
                    // The cast requires column 2 to be a byte array. A NULL value arrives as
                    // DBNull, so the cast throws and the catch returns the error instead of a
                    // partial array.
                    ar[3] = TZlib.UnzipToString((byte[])r.GetValue(2));
                    return TWebUtil.OkJson<string[]>(ar);
                }
                else
                {
                    return Ok<object>(null);
                }
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex);
            }
            finally
            {
                if(r!=null)
                    db.CloseReader(r);
            }
        }
        #endregion

        #region Post
        /// <summary>
        /// The argument is overwritten at once by the deserialized body, so callers pass null.
        /// </summary>
        private async Task<IHttpActionResult> Login_(RequestLoginData r1)
        {
            TLibs.TConnection db = null;
            MySql.Data.MySqlClient.MySqlDataReader r = null;

            try
            {
                r1 = await TWebUtil.RequestJson<RequestLoginData>(Request);

                // Select picks the query template from C.Select1, and an index outside that
                // collection throws and is reported through ExceptionResult. Only template 1 is
                // formatted with the table name.
                string sql = C.Select1[r1.Select];
                if (r1.Select == 1)
                {
                    sql = sql._(SqlName(r1.TableName));
                }
                sql = sql.H(F._v4606, TLibs.TApp.Database).H(F._v4613, F._v4620) + F._v4677 + SqlName(r1.PpField) + F._v4730 + LoginCond(r1.Cond);

                db = TableController.Db;
                // The code and the password, transformed by ToSqlPassword, are passed as
                // parameters; PpField and Cond are added into the SQL text itself.
                r = db.ExecuteReader(sql,
                        new MySqlParameter(F._v2567, r1.Cc),
                        new MySqlParameter(F._v4741, r1.Pp.ToSqlPassword())
                    );
                if (r.Read())
                {
                    uint id = r.UInt32(0);
                    // A revalidation only needs confirmation that the credentials still match, so
                    // it returns just the id as a one-element array.
                    if (r1.Revalidate)
                    {
                        return Ok(JSON.Serialize<string[]>(new string[] { id.ToString() }));
                    }
                    else
                    {
                        int n = r.FieldCount;
                        // Holds the row's columns in slots 0 to n-1, followed by three extra
                        // slots: a tick stamp, the database name and the joined app settings.
                        string[] ar = new string[n + 3];
                        // Derives a seconds-of-day value from the id's last two digits. For id
                        // 12345, d is 123.45, its fraction 0.45 times 86400 gives 38880, and slot
                        // 0 becomes that value joined to the id, replacing column 0.
                        decimal d = id * 0.01m;
                        decimal t = Math.Truncate((d - Math.Truncate(d)) * 86400m);
                        ar[0] = t + F._v4748 + id;
                        // Starts at 1 because slot 0 is already filled; each later column must
                        // hold compressed bytes, or the cast throws.
                        for (int i = 1; i < n; i++)
                        {
                            ar[i] = TZlib.UnzipToString((byte[])r.GetValue(i));
                        }

                        // Column 1 must parse as an unsigned number for the login record. A
                        // non-numeric value throws here, and the whole login fails through the
                        // catch.
                        db.WriteLogin(F._v4751, TLibs.TApp.Database, r1.TableName + F._v4760, Convert.ToUInt32(ar[1]), ar[2]);

                        // The query is expected to return at least three columns, since slots 1,
                        // 2, n-1 and n-2 are all read; only the last two are right-trimmed.
                        ar[n - 1] = ar[n - 1].TrimEnd();
                        ar[n - 2] = ar[n - 2].TrimEnd();
                        // Environment.TickCount counts milliseconds since system start and turns
                        // negative once it passes int.MaxValue.
                        int stamp = Environment.TickCount;
                        ar[n] = stamp.ToString();
                        ar[n + 1] = TLibs.TApp.Database;
                        // Each setting has the F._v4751 text removed and is prefixed with
                        // F._v2206. A null AppSettings throws here and is reported through the
                        // catch.
                        string[] statuses = r1.AppSettings.Split(C.C_);
                        string appStatus = string.Empty;
                        for (int i = 0; i < statuses.Length; i++)
                        {
                            appStatus += F._v2206 + statuses[i].Replace(F._v4751, "");
                        }
                        // Substring(1) drops the first character of the joined text, which removes
                        // a leading one-character prefix; an empty join stays empty.
                        ar[n + 2] = appStatus.Length == 0 ? string.Empty : appStatus.Substring(1);
                        return Ok(JSON.Serialize<string[]>(ar));
                    }
                }
                else
                {
                    return Ok<object>(null);
                }
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex);
            }
            finally
            {
                if (r != null)
                    db.CloseReader(r);
            }
        }

        /// <summary>
        /// Public entry point that passes null, because the worker reads the request body itself.
        /// </summary>
        public async Task<IHttpActionResult> Login2()
        {
            return await Login_(null);
        }

        private async Task<IHttpActionResult> SearchId_(RequestSearchId r1)
        {
            TLibs.TConnection db = null;
            MySql.Data.MySqlClient.MySqlDataReader r = null;

            try
            {
                r1 = await TWebUtil.RequestJson<RequestSearchId>(Request);

                // The client may send no SQL, a single character, or a full select statement, and
                // the decompressed length decides which path builds the query.
                string sql = r1.Sql.ZDecompress(0,-1);
                switch (sql.Length)
                {
                    // Empty: selects OtherFields from TableName, then appends the id condition and
                    // Cond.
                    case 0:
                        sql = F._v4771 + SqlNames(r1.OtherFields) + F._v4810 + SqlName(r1.TableName) + F._v4823 + r1.Cond;
                        break;
                    // One character: the client's text is discarded and a fixed select on
                    // TableName is used instead.
                    case 1:
                        sql = F._v4850 + SqlName(r1.TableName) + F._v4823 + r1.Cond;
                        break;
                    // Two or more characters: the client's statement is kept and the id condition
                    // is appended. If the second character is '.', as in "a.Name ...", the first
                    // character plus F._v4748 is written in front of that condition, so it carries
                    // the same leading prefix.
                    default:
                        string w = string.Empty;
                        if (sql[1] != '.')
                        {
                            w = string.Empty;
                        }
                        else
                        {
                            w = sql[0].ToString() + F._v4748;
                        }
                        sql = sql + F._v4879 + w + F._v4894 + r1.Cond;
                        break;
                }

                MySqlParameter[] pars;
                // Without client parameters only the id is bound. Otherwise ToMySqlParameters(1)
                // must leave one spare slot after the client's parameters, and the id fills it at
                // index Pars.Length; with three client parameters the id lands at index 3.
                if (r1.Pars == null)
                {
                    pars = new MySqlParameter[] { TDb.C(F._v1303, r1.Id) };
                }
                else
                {
                    pars = r1.Pars.ToMySqlParameters(1);
                    pars[r1.Pars.Length] = TDb.C(F._v1303, r1.Id);
                }

                db = TableController.Db;
                r = db.ExecuteReader(sql, pars);
                // Only the first row is used, and every column is decompressed, so all selected
                // columns must be stored as compressed bytes.
                if (r.Read())
                {
                    int n = r.FieldCount;
                    string[] ar = new string[n];
                    for (int i = 0; i < n; i++)
                    {
                        ar[i] = TZlib.UnzipToString((byte[])r.GetValue(i));
                    }
                    return Ok(JSON.Serialize<string[]>(ar));
                }
                else
                {
                    return Ok<object>(null);
                }
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex);
            }
            finally
            {
                if (r != null)
                    db.CloseReader(r);
            }
        }

        /// <summary>
        /// Unlike Login2, this entry point carries BasicAuthenticationFilter.
        /// </summary>
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> SearchId2()
        {
            return await SearchId_(null);
        }

        /// <summary>
        /// Has the same shape as SearchId_, but binds the client's Code instead of Id and uses a
        /// different condition fragment. It answers NotFound, not a null body, when no row matches.
        /// </summary>
        private async Task<IHttpActionResult> SearchCode_(RequestSearchCode r1)
        {
            TLibs.TConnection db = null;
            MySql.Data.MySqlClient.MySqlDataReader r = null;

            try
            {
                r1 = await TWebUtil.RequestJson<RequestSearchCode>(Request);

                string sql = r1.Sql.ZDecompress(0,-1);
                switch (sql.Length)
                {
                    case 0:
                        sql = F._v4771 + SqlNames(r1.OtherFields) + F._v4810 + SqlName(r1.TableName) + F._v4907 + r1.Cond;
                        break;
                    case 1:
                        sql = F._v4850 + SqlName(r1.TableName) + F._v4907 + r1.Cond;
                        break;
                    default:
                        string w = string.Empty;
                        if (sql[1] != '.')
                        {
                            w = string.Empty;
                        }
                        else
                        {
                            w = sql[0].ToString() + F._v4748;
                        }
                        // Applies the same prefix rule as SearchId_: a '.' in second position
                        // reuses the first character in front of the code condition.
                        sql = sql + F._v4879 + w + F._v4942 + r1.Cond;
                        break;
                }

                MySqlParameter[] pars;
                if (r1.Pars == null)
                {
                    pars = new MySqlParameter[] { TDb.C(F._v2567, r1.Code) };
                }
                else
                {
                    pars = r1.Pars.ToMySqlParameters(1);
                    pars[r1.Pars.Length] = TDb.C(F._v2567, r1.Code);
                }

                db = TableController.Db;
                r = db.ExecuteReader(sql, pars);
                if (r.Read())
                {
                    int n = r.FieldCount;
                    string[] ar = new string[n];
                    for (int i = 0; i < n; i++)
                    {
                        ar[i] = TZlib.UnzipToString((byte[])r.GetValue(i));
                    }
                    return Ok(JSON.Serialize<string[]>(ar));
                }
                else
                {
                    // Callers of this endpoint receive a 404 status for a missing code rather than
                    // an empty 200.
                    return NotFound();
                }
            }
            catch (Exception ex)
            {
                return ExceptionResult(ex);
            }
            finally
            {
                if (r != null)
                    db.CloseReader(r);
            }
        }
        #endregion
    }
}
