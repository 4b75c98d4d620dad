/*
 * Runs client-supplied SQL against one shared MySQL connection over HTTP POST, and keeps counter
 * rows in per-table "<table>_lock" tables. xquery and xnonquery read a JSON body whose Sql is
 * Base64 text and whose Pars and Values are newline-separated lists that PclParameters turns into
 * MySqlParameter objects. xquery turns a data reader into a TableData of coded column headers and
 * string rows, and xnonquery returns a count. xcommand decodes a Base64 newline-separated command
 * and hands it to LockIt, which runs under a per-table lock from MainApi.Locks. Each endpoint
 * catches exceptions and returns their text through Ok with an "Error: " prefix.
 */
namespace AmsServer
{
    using System.Web.Http;
    using TLibs;
    using MySql.Data.MySqlClient;
    using System;
    using Jil;
    using System.Text;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    public class XSqlController : ApiController
    {
        public class TableHeader
        {
            public string Fields;
            public int[] Widths;
            public string Decimals;
            public int FieldCount;
        }

        /// <summary>
        /// Result of xquery. Fields holds "name¦code" entries joined by commas, Widths and Decimals
        /// are indexed by column, and each entry of Rows holds FieldCount strings.
        /// </summary>
        public class TableData
        {
            public string Fields;
            public int[] Widths;
            public string Decimals;
            public int FieldCount;
            public List<string[]> Rows;
        }

        /// <summary>
        /// Body of xquery and xnonquery. Sql is Base64 text, Pars lists parameter names each
        /// prefixed by one type character, and Values lists their encoded values in the same order,
        /// one per line.
        /// </summary>
        public class RequestXQuery
        {
            public string Sql;
            public string Pars;
            public string Values;
        }
        /// <summary>
        /// Created once when the class is initialized, and shared by every request and controller
        /// instance.
        /// </summary>
        static readonly TConnection db = MainApi.GetDb();
        [Route("xdatabase"), HttpPost]
        public async Task<IHttpActionResult> XDatabase()
        {
            try
            {
                // A throwing token check reaches the catch, so the caller gets error text in place
                // of the database value.
                await MainApi.CheckToken();
                return Ok(TApp.Database);
            }
            catch (Exception ex)
            {
                return Ok(Error(ex));
            }
        }

        [Route("xcommand"), HttpPost]
        public async Task<IHttpActionResult> XCommand()
        {
            try
            {
                var postContent = await Request.Content.ReadAsStringAsync();
                // The decoded text is expected to hold six lines: command, table, cnt, prsLen,
                // action and last id. For example, "<cmd>\norders\n7\n3\n<action>\n0" gives table
                // "orders", cnt 7, prsLen 3 and last_id 0.
                var pars = postContent.FromBase64().Split(new char[] { '\n' });
                switch (pars[0][0])
                {
                    case TLock._New_:
                    case TLock._Read_:
                    case TLock._Update_:
                        string table = pars[1];
                        int cnt = int.Parse(pars[2]);
                        int prsLen = int.Parse(pars[3]);
                        int last_id = int.Parse(pars[5]);
                        char Action = pars[4][0];
                        return Ok(LockIt(table, cnt, prsLen, Action, last_id).ToString());
                    default:
                        // Any other command character gets "?" as its reply.
                        return Ok("?");
                }
            }
            catch (Exception ex)
            {
                return Ok(Error(ex));
            }
        }

        /// <summary>
        /// Returns the key id that was created, read or updated, or 0 for an action it does not
        /// know. All SQL for the table runs inside the lock callback.
        /// </summary>
        int LockIt(string table, int cnt, int prsLen, char Action, int last_id = 0)
        {
            // Keeps only letters, digits and underscores, because the name is pasted into the
            // statement text; "ord-ers;" becomes "orders". A name with none of these becomes
            // empty, and the queries then address "_lock".
            table = new string(table.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
            // The callback's return value becomes LockIt's result. Writes inside it take
            // tableLock.WriteLock(), while reads run under the upgradeable read lock alone.
            return MainApi.Locks.UpgradeableReadLock(table, tableLock =>
            {
                var cntPar = new MySqlParameter("cnt", MySqlDbType.Int32) { Value = cnt };
                var prsLenPar = new MySqlParameter("prslen", MySqlDbType.Int32) { Value = prsLen };
                var keyIdPar = new MySqlParameter("keyid", MySqlDbType.Int32) { Value = last_id };
                switch (Action)
                {
                    case TLock._New_: // (Insert)
                        // The new id is one more than the highest keyid stored for this cnt, so a
                        // maximum of 4 gives 5. When ExecScalar returns null, the id starts at 1.
                        var v = db.ExecScalar("SELECT MAX(keyid) FROM " + table + "_lock WHERE cnt = @cnt", new MySqlParameter[] { cntPar });
                        int newId = v != null ? Convert.ToInt32(v) + 1 : 1;
                        // Only the insert runs under the write lock. The maximum was read before
                        // it, under the upgradeable read lock.
                        using (tableLock.WriteLock())
                        {
                            keyIdPar.Value = newId;
                            db.ExecSql("INSERT INTO " + table + "_lock (cnt, prslen, keyid) VALUES (@cnt, @prslen, @keyid)", new MySqlParameter[] { cntPar, prsLenPar, keyIdPar });
                        }
                        return newId;
                    case TLock._Read_:
                        // Reads the highest keyid matching both cnt and prslen, with null treated
                        // as 0.
                        v = db.ExecScalar("SELECT MAX(keyid) FROM " + table + "_lock WHERE cnt = @cnt AND prslen = @prslen", new MySqlParameter[] { cntPar, prsLenPar });
                        int i = v != null ? Convert.ToInt32(v) : 0;
                        // When that value is exactly 1, every row for the pair is removed, and 1
                        // is still returned to the caller.
                        if (i == 1)
                        {
                            using (tableLock.WriteLock())
                            {
                                db.ExecSql("DELETE FROM " + table + "_lock WHERE cnt = @cnt AND prslen = @prslen", new MySqlParameter[] { cntPar, prsLenPar });
                            }
                        }
                        return i;
                    case TLock._Update_:
                        using (tableLock.WriteLock())
                        {
                            keyIdPar.Value = last_id;
                            // The update runs first and sets prslen to 0 on every row of this cnt.
                            // The delete that follows can therefore match only when prsLen is 0:
                            // with prsLen 3 it removes nothing, and with prsLen 0 it removes the
                            // row whose keyid equals last_id.
                            db.ExecSql("UPDATE " + table + "_lock SET prslen = 0 WHERE cnt = @cnt", new MySqlParameter[] { cntPar });
                            db.ExecSql("DELETE FROM " + table + "_lock WHERE cnt = @cnt AND prslen = @prslen AND keyid = @keyid", new MySqlParameter[] { cntPar, prsLenPar, keyIdPar });
                        }
                        return last_id;
                }
                // XCommand sends this 0 back as the text "0".
                return 0;
            });
        }

        [Route("xquery"), HttpPost]
        public async Task<IHttpActionResult> XQuery()
        {
            try
            {
                await MainApi.CheckToken();
                var postContent = await Request.Content.ReadAsStringAsync();
                RequestXQuery requestXQuery = JSON.Deserialize<RequestXQuery>(postContent);
                // The SQL arrives Base64-encoded and runs exactly as decoded, with only its values
                // supplied as parameters.
                string psql = requestXQuery.Sql.FromBase64();
                MySqlParameter[] pars = PclParameters(requestXQuery.Pars, requestXQuery.Values);
                StringBuilder response = new StringBuilder();
                using (var sr = db.GetDataReader(psql, pars))
                {
                    // These arrays are indexed by column. Columns whose case sets no width or
                    // decimal keep 0 and '\0'.
                    int[] Widths = new int[sr.FieldCount];
                    char[] Decimals = new char[sr.FieldCount];
                    bool[] TextValue = new bool[sr.FieldCount];
                    bool[] DirectValue = new bool[sr.FieldCount];
                    var Header = sr.GetSchemaTable();
                    // The schema table has one row per result column, so its row count matches the
                    // reader's FieldCount.
                    int fieldCount = Header.Rows.Count;
                    for (int j = 0; j < fieldCount; j++)
                    {
                        // Each column adds "name¦code,", taking the name from schema column 0.
                        // Columns id (int, width 11) and title (varchar) build "id¦2,title¦@" once
                        // the last comma is removed.
                        response.Append(string.Format("{0}¦", Header.Rows[j][0]));
                        string typeName = sr.GetDataTypeName(j).ToLower();
                        DirectValue[j] = true;
                        TextValue[j] = true;
                        // Matching is done on the lowercased native type name. Each case ends with
                        // continue, which skips the error return below.
                        switch (typeName)
                        {
                            case "tinyint":
                                response.Append("1,");
                                Widths[j] = (int)Header.Rows[j][2];
                                continue;
                            case "bit":
                                response.Append("4,");
                                continue;
                            case "bigint":
                                response.Append("3,");
                                Widths[j] = (int)Header.Rows[j][2];
                                continue;
                            case "text":
                                response.Append("+,");
                                continue;
                            case "decimal":
                                response.Append("5,");
                                Widths[j] = (int)Header.Rows[j][2];
                                Decimals[j] = (char)(int)Header.Rows[j][4];
                                continue;
                            case "varchar":
                                response.Append("@,");
                                continue;
                            case "int":
                                // Int columns get a code by width: below 3 gives "3", 3–4 gives
                                // "+", 5–9 gives "4", and 10 or more gives "2".
                                int width = (int)Header.Rows[j][2];
                                Widths[j] = width;
                                if (width < 3)
                                {
                                    response.Append("3,");
                                    continue;
                                }
                                if (width < 5)
                                {
                                    response.Append("+,");
                                    continue;
                                }
                                if (width < 10)
                                {
                                    response.Append("4,");
                                    continue;
                                }
                                response.Append("2,");
                                continue;
                            case "nvarchar":
                                response.Append(":,");
                                Widths[j] = (int)Header.Rows[j][2];
                                // For nvarchar, Decimals takes schema column 5 rather than column
                                // 4.
                                Decimals[j] = (char)(int)Header.Rows[j][5];
                                continue;
                            case "datetime":
                                response.Append("=,");
                                continue;
                            case "blob":
                                response.Append("|,");
                                // Blob values are copied as bytes below instead of through
                                // ToString.
                                DirectValue[j] = false;
                                continue;
                        }
                        // One unrecognized column type ends the whole request: no rows are read
                        // and the client gets only this message.
                        return Ok("Error: " + typeName + ", server specs could not interpret this native type");
                    }
                    // Drops the trailing comma. With no columns the builder is empty, Remove
                    // throws, and the catch returns the error text.
                    response.Remove(response.Length - 1, 1);
                    List<string[]> rows = new List<string[]>();
                    while (sr.Read())
                    {
                        string[] row = new string[fieldCount];
                        for (int j = 0; j < fieldCount; j++)
                        {
                            if (DirectValue[j])
                            {
                                // A DBNull value gives an empty string through ToString.
                                if (TextValue[j])
                                    row[j] = sr[j].ToString();
                                else
                                    row[j] = (bool)sr[j] ? "True" : "?";
                            }
                            else
                            {
                                try
                                {
                                    // Passing a null buffer returns the field length only. A
                                    // second call then copies the whole value. Empty, null or
                                    // failing blobs all give "".
                                    long size = sr.GetBytes(j, 0, null, 0, 0);
                                    if (size > 0)
                                    {
                                        byte[] buffer = new byte[(int)size];
                                        sr.GetBytes(j, 0, buffer, 0, (int)size);
                                        row[j] = buffer.GetString();
                                    }
                                    else
                                        row[j] = "";
                                }
                                catch
                                {
                                    row[j] = "";
                                }
                            }
                        }
                        rows.Add(row);
                    }
                    return Ok(new TableData()
                    {
                        Fields = response.ToString(),
                        Widths = Widths,
                        Decimals = new string(Decimals),
                        FieldCount = fieldCount,
                        Rows = rows
                    });
                }
            }
            catch (Exception ex)
            {
                return Ok(Error(ex));
            }
        }

        [Route("xnonquery"), HttpPost]
        public async Task<IHttpActionResult> XNonQuery()
        {
            try
            {
                await MainApi.CheckToken();
                var postContent = await Request.Content.ReadAsStringAsync();
                RequestXQuery requestXQuery = JSON.Deserialize<RequestXQuery>(postContent);
                string psql = requestXQuery.Sql.FromBase64();
                MySqlParameter[] pars = PclParameters(requestXQuery.Pars, requestXQuery.Values);
                // Only n is sent back, as decimal text.
                db.ExecSql(psql, out long n, out int x, pars);
                return Ok(n.ToString());
            }
            catch (Exception ex)
            {
                return Ok(Error(ex));
            }
        }

        /// <summary>
        /// Adds at most one level of inner exception message, separated by a space.
        /// </summary>
        string Error(Exception ex)
        {
            return "Error: " + ex.Message + (ex.InnerException == null ? string.Empty : " " + ex.InnerException.Message);
        }

        MySqlParameter[] PclParameters(string parNames, string parValues)
        {
            MySqlParameter[] result;
            string[] names, values;
            int count;
            // An empty name list means a call with no parameters.
            if (parNames.Length != 0)
            {
                // Names and values line up by index. Count comes from the names, so a shorter
                // value list throws inside the loop.
                names = parNames.Split(new char[] { '\n' });
                values = parValues.Split(new char[] { '\n' });
                count = names.Length;
                result = new MySqlParameter[count];
            }
            else
            {
                values = null;
                names = null;
                count = 0;
                result = Array.Empty<MySqlParameter>();
            }
            for (int i = 0; i < count; i++)
            {
                string name = names[i];
                // The first character picks the type and the rest is the name. "3id" with a Base64
                // value that decodes to "42" gives parameter "id" = 42L.
                char type = name[0];
                name = name.Substring(1);
                bool valid = true;
                object value;
                switch (type)
                {
                    case '@':
                        value = values[i].FromBase64();
                        break;
                    case '3':
                        value = long.Parse(values[i].FromBase64());
                        break;
                    case '5':
                        value = decimal.Parse(values[i].FromBase64());
                        break;
                    case '|':
                        // Blob values are Base64-decoded straight to bytes, without becoming text
                        // first.
                        value = Convert.FromBase64String(values[i]);
                        break;
                    case '=':
                        value = DateTime.Parse(values[i].FromBase64());
                        break;
                    // An unknown type is logged, and its slot in the result array stays null.
                    default:
                        valid = false;
                        value = DBNull.Value;
                        Console.WriteLine("Unsupported parameter " + name + " of type " + type + ", ignored");
                        break;
                }
                if (valid)
                    result[i] = new MySqlParameter(name, value);
            }
            return result;
        }
    }
}
