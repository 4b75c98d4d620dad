using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AmsServer.Tests
{
    /// <summary>WebAmsServerHub through /signalr on the started site (staff ids 9000-9399 are these tests').</summary>
    public class HubTests
    {
        /// <summary>
        /// A fixed local start time; At(s) adds s seconds to it.
        /// </summary>
        static readonly long T0 = new DateTime(2025, 9, 22, 8, 0, 0).Ticks;

        /// <summary>
        /// One hub call per POST; "I" is echoed back, and R, E and M carry the answer.
        /// </summary>
        static JObject Call(string method, params object[] args) => JObject.Parse(Site.Post("signalr/send",
            new JObject { ["H"] = "WebAmsServerHub", ["M"] = method, ["A"] = JArray.FromObject(args), ["I"] = "0" }.ToString()));

        static JObject Cmd(params object[] fields) => Call("ExecCmd", string.Join("\u0001", fields));

        /// <summary>The client calls of an answer as "Method:text" (text is the call's second argument).</summary>
        static string[] Msgs(JObject answer) => answer["M"].Select(m => m["M"] + ":" + m["A"][1]).ToArray();

        /// <summary>
        /// Upper-case hex of the UTF-8 bytes, e.g. "ab" gives 6162.
        /// </summary>
        static string Hex(string s) => BitConverter.ToString(Encoding.UTF8.GetBytes(s)).Replace("-", "");

        static string Unhex(string h) =>
            Encoding.UTF8.GetString(Enumerable.Range(0, h.Length / 2).Select(i => Convert.ToByte(h.Substring(i * 2, 2), 16)).ToArray());

        static long At(int seconds) => T0 + seconds * TimeSpan.TicksPerSecond;

        static void Staff(int id, string code = "", int locked = 0)
        {
            // REPLACE resets the staff row and the delete clears its log, so each test starts with
            // no punches.
            Site.Sql("REPLACE INTO tbstaff(Id,Code,Name,Locked) VALUES(@i,@c,'Test',@l)", ("i", id), ("c", code), ("l", locked));
            Site.Sql("DELETE FROM tbattlog WHERE Id=@i", ("i", id));
        }

        /// <summary>
        /// The second tab field of the message is the hex of a JSON array of {time, direction}.
        /// </summary>
        static string TimeList(string msg) => string.Join(",", JArray.Parse(Unhex(msg.Split('\t')[1])).Select(r => r["time"] + "/" + r["direction"]));

        /// <summary>
        /// tbattlog times are seconds since 2000-01-01, so Secs(86400) is Secs(0) + 86400.
        /// </summary>
        static int Secs(int seconds) => (int)((At(seconds) - new DateTime(2000, 1, 1).Ticks) / TimeSpan.TicksPerSecond);

        static string Query(object request) => (string)Call("Query", JObject.FromObject(request).ToString())["R"];

        [Fact]
        public void Connect_SendsDatabaseTimeAndNotice()
        {
            Site.Sql("UPDATE tbsetting SET Notice='Connect notice'");
            var m = Msgs(JObject.Parse(Site.Post("signalr/connect?hub=WebAmsServerHub")));
            Assert.Equal(3, m.Length);
            Assert.Equal("SendingData:Database\tAMS", m[0]);
            Assert.Equal("Setting:Setting\tNotice\tConnect notice", m[2]);
        }

        [Fact]
        public void Database_ReturnsName() => Assert.Equal("AMS", (string)Call("Database")["R"]);

        [Fact]
        public void Monitor_TakenTimeBranches()
        {
            Staff(9011);
            string[] Punch(int s, int dir) => Msgs(Cmd("Monitor", 9011, At(s), dir));
            var first = Punch(0, 1);                                   // in
            // ReadAttLog 1 means the punch was recorded; answers 2 and 3 add no row, as the six
            // directions at the end show.
            Assert.Equal("SendingData:ReadAttLog\t1", first[0]);
            Assert.Equal($"{Secs(0)}/1", TimeList(first[1]));
            Assert.Equal("SendingData:ReadAttLog\t2", Punch(1, 1)[0]);  // in again within 2 s
            Assert.Equal("SendingData:ReadAttLog\t3\t0.5", Punch(0, 2)[0]); // out in the second of the in
            Assert.Equal("SendingData:ReadAttLog\t1", Punch(1, 2)[0]);  // out
            Assert.Equal("SendingData:ReadAttLog\t2", Punch(1, 2)[0]);  // out again
            Assert.Equal("SendingData:ReadAttLog\t3\t2", Punch(2, 1)[0]);   // in within 2 s of the out
            Assert.Equal("SendingData:ReadAttLog\t1", Punch(10, 0)[0]); // auto after an out: in
            Assert.Equal("SendingData:ReadAttLog\t1", Punch(20, 0)[0]); // auto after an in, same day: out
            Punch(86400, 0);                                            // auto after an out: in, on the next day
            Assert.Equal("SendingData:ReadAttLog\t1", Punch(2 * 86400, 0)[0]); // auto after an in of another day: in
            // Six rows: in at 0, out at 1, in at 10, out at 20, in at 86400 and in at 2×86400.
            Assert.Equal("1,2,1,2,1,1", Site.Sql("SELECT GROUP_CONCAT(Direction ORDER BY TimeHappen) FROM tbattlog WHERE Id=9011"));
        }

        [Fact]
        public void CheckCode_RecordsByCode()
        {
            Staff(9012, "HC9012");
            var m = Msgs(Cmd("CheckCode", "HC9012", At(0), 1));
            Assert.Equal(new[] { "SendingData:StaffCode\t9012\tHC9012", "SendingData:ReadAttLog\t1" }, m.Take(2));
            Assert.Equal($"{Secs(0)}/1", TimeList(m[2]));
            Assert.Equal(new[] { "SendingData:ReadAttLog\t0" }, Msgs(Cmd("CheckCode", "HC-none", At(0), 1)));
        }

        [Fact]
        public void CheckStaff_RecordsUnlockedStaff()
        {
            Staff(9013);
            Staff(9014, locked: 1);
            Site.Sql("DELETE FROM tbstaff WHERE Id=9019");
            var m = Msgs(Cmd("CheckStaff", 9013, At(0), 0));
            // The Staff message carries its hex right after "Staff:", with no tab.
            Assert.Equal(9013, (int)JArray.Parse(Unhex(m[0].Substring("Staff:".Length)))[0]["id"]);
            Assert.Equal(new[] { "SendingData:StaffId\t9013\t0", "SendingData:ReadAttLog\t1" }, m.Skip(1).Take(2));
            Assert.Equal($"{Secs(0)}/1", TimeList(m[3]));
            // A locked staff member gets only CheckStaff and no log row; a missing one gets
            // ReadAttLog 0.
            Assert.Equal(new[] { "SendingData:CheckStaff" }, Msgs(Cmd("CheckStaff", 9014, At(0), 0)));
            Assert.Equal(new[] { "SendingData:ReadAttLog\t0" }, Msgs(Cmd("CheckStaff", 9019, At(0), 0)));
            Assert.Equal(0L, Site.Sql("SELECT COUNT(*) FROM tbattlog WHERE Id=9014"));
        }

        [Fact]
        public void WriteAttLog_NoDuplicateAndTimeListWhenAsked()
        {
            Staff(9020);
            Assert.Empty(Msgs(Cmd("WriteAttLog", 9020, At(0), 1, 0)));
            Assert.Empty(Msgs(Cmd("WriteAttLog", 9020, At(0), 1, 0)));
            var m = Msgs(Cmd("WriteAttLog", 9020, At(5), 2, 1));
            // Only one row at 0 s, so the repeated write added none. The last argument 1 asks for
            // the time list.
            Assert.Equal($"{Secs(0)}/1,{Secs(5)}/2", TimeList(Assert.Single(m)));
        }

        [Fact]
        public void ClearAttLog_DeletesAll()
        {
            Site.Sql("INSERT INTO tbattlog VALUES(9021, 1, 1)");
            // Every tbattlog row is deleted, not only this test's, and clearing an empty table
            // sends nothing.
            Assert.Equal(new[] { "SendingData:ClearAttLog" }, Msgs(Cmd("ClearAttLog")));
            Assert.Equal(0L, Site.Sql("SELECT COUNT(*) FROM tbattlog"));
            Assert.Empty(Msgs(Cmd("ClearAttLog")));
        }

        [Fact]
        public void ReadStaff_AllInBatchesOrOne()
        {
            // seq_9100_to_9200 is a MariaDB sequence table, so this adds 101 staff.
            Site.Sql("REPLACE INTO tbstaff(Id,Code,Name) SELECT seq, CONCAT('S', seq), 'Batch' FROM seq_9100_to_9200");
            var all = Msgs(Cmd("ReadStaff", 0));
            Assert.All(all, s => Assert.StartsWith("Staff:", s));
            var batches = all.Select(s => JArray.Parse(Unhex(s.Substring(6)))).ToArray();
            // Staff come in batches of 100; the count check shows each one is sent exactly once.
            Assert.Equal(100, batches[0].Count);
            var ids = batches.SelectMany(b => b.Select(r => (int)r["id"])).ToList();
            Assert.Equal(ids.Count, (long)Site.Sql("SELECT COUNT(*) FROM tbstaff"));
            Assert.Equal(101, ids.Count(i => i >= 9100 && i <= 9200));
            var one = Msgs(Cmd("ReadStaff", 9100));
            var rec = JArray.Parse(Unhex(one[0].Substring(6))).Single();
            Assert.Equal("S9100/Batch", rec["code"] + "/" + rec["name"]);
            Assert.Equal("SendingData:StaffId\t9100\t0", one[1]);
        }

        [Fact]
        public void FindCode_AnswersId()
        {
            Staff(9017, "FC9017");
            Assert.Equal(new[] { "SendingData:tag\t9017" }, Msgs(Cmd("FindCode", "tag", "FC9017")));
            Assert.Equal(new[] { "Logging:Error\tCode FC-none not found" }, Msgs(Cmd("FindCode", "tag", "FC-none")));
        }

        [Fact]
        public void DeleteStaff_Deletes()
        {
            Staff(9016);
            Assert.Equal(new[] { "SendingData:DeleteStaff" }, Msgs(Cmd("DeleteStaff", 9016)));
            Assert.Equal(0L, Site.Sql("SELECT COUNT(*) FROM tbstaff WHERE Id=9016"));
        }

        [Fact]
        public void WriteStaffPhoto_StoresAndReadStaffStillLists()
        {
            Staff(9015);
            Assert.Equal(new[] { "SendingData:StaffPhoto\t0\t9015\tp1" }, Msgs(Cmd("WriteStaffPhoto", 9015, Hex("abc"), "p1")));
            var rec = JArray.Parse(Unhex(Msgs(Cmd("ReadStaff", 9015))[0].Substring(6))).Single();
            Assert.Equal("9015/3/3", rec["id"] + "/" + rec["photo"] + "/" + rec["filename"]);
        }

        static void Card()
        {
            Staff(9018);
            Site.Sql("DELETE FROM tbcard WHERE Card=918273645");
            Site.Sql("INSERT INTO tbcard VALUES(9018, 918273645)");
        }

        [Fact]
        public void ReadCard_AnswersStaffAndTimeList()
        {
            Card();
            Site.Sql("INSERT INTO tbattlog VALUES(9018, 7, 1)");
            var m = Msgs(Cmd("ReadCard", 918273645));
            Assert.Equal("SendingData:StaffId\t9018\t1", m[0]);
            // The row inserted as (9018, 7, 1) shows as time 7, direction 1.
            Assert.Equal("7/1", TimeList(m[1]));
            Assert.Equal(new[] { "Logging:Log\tCard not found" }, Msgs(Cmd("ReadCard", 918273646)));
        }

        [Fact]
        public void FindCard_AnswersId()
        {
            Card();
            Assert.Equal(new[] { "SendingData:Card\t918273645\t9018" }, Msgs(Cmd("FindCard", 918273645)));
            Assert.Equal(new[] { "Logging:Log\tCard not found" }, Msgs(Cmd("FindCard", 918273646)));
        }

        [Fact]
        public void DeleteCard_Deletes()
        {
            Card();
            Assert.Equal(new[] { "Logging:Log\tCard deleted" }, Msgs(Cmd("DeleteCard", 9018, 918273645)));
            Assert.Equal(0L, Site.Sql("SELECT COUNT(*) FROM tbcard WHERE Card=918273645"));
        }

        [Fact]
        public void ReadTemplate_InBatches()
        {
            Site.Sql("DELETE FROM tbfingertemplates WHERE Id=9300");
            Site.Sql("INSERT INTO tbfingertemplates SELECT 9300, seq, X'0102' FROM seq_1_to_51");
            var batches = Msgs(Cmd("ReadTemplate")).Select(s => JArray.Parse(Unhex(s.Substring("Template:".Length)))).ToArray();
            // Templates come in batches of 50, and the bytes 01 02 come back as base64 AQI=.
            Assert.Equal(50, batches[0].Count);
            var mine = batches.SelectMany(b => b).Where(r => (int)r["id"] == 9300).ToList();
            Assert.Equal(51, mine.Count);
            Assert.Equal("AQI=", (string)mine[0]["template"]);
        }

        [Fact]
        public void Time_SendsTicks()
        {
            var m = Assert.Single(Msgs(Cmd("Time")));
            // The Time answer is local DateTime ticks, within a minute of now.
            Assert.True(Math.Abs((DateTime.Now - new DateTime(long.Parse(m.Substring("SendingData:Time\t".Length)))).TotalMinutes) < 1);
        }

        [Fact]
        public void WriteNotice_NextConnectSendsIt()
        {
            string notice = "Notice " + Guid.NewGuid();
            Assert.Empty(Msgs(Cmd("WriteNotice", "Notice", notice)));
            // WriteNotice only stores the notice; the next connect sends it as its third call.
            Assert.Equal("Setting:Setting\tNotice\t" + notice, Msgs(JObject.Parse(Site.Post("signalr/connect?hub=WebAmsServerHub")))[2]);
        }

        [Fact]
        public void Command_Numbering()
        {
            Site.Sql("DELETE FROM tbnextno WHERE Id=77");
            // The command is tab-joined and hex-encoded: name, table, id, user, next number, then
            // the name again.
            string No(string cmd, int user, int next = 0) => (string)Call("Command", Hex($"{cmd}\ttbnextno\t77\t{user}\t{next}\t{cmd}"))["R"];
            // F gives 1 to user 5 and 2 to user 6. A repeats 2 for user 6, and answers 0 for user
            // 7, storing User 7 with NextNo 0.
            Assert.Equal("1", No("F", 5));
            Assert.Equal("2", No("F", 6));
            Assert.Equal("2", No("A", 6));
            Assert.Equal("0", No("A", 7));
            Assert.Equal(1L, Site.Sql("SELECT COUNT(*) FROM tbnextno WHERE Id=77 AND User=7 AND NextNo=0"));
            // U sets the number to 40. One row per Id remains, holding the last user, and F then
            // answers 41.
            Assert.Equal("40", No("U", 8, 40));
            Assert.Equal("8/40", Site.Sql("SELECT GROUP_CONCAT(User, '/', NextNo) FROM tbnextno WHERE Id=77"));
            Assert.Equal("41", No("F", 5));
            // An unknown command still answers success.
            Assert.Equal("Command succeeded", (string)Call("Command", Hex("X"))["R"]);
        }

        [Fact]
        public void Query_TypedTable()
        {
            var r = JObject.Parse(Query(new { sql = Hex("SELECT 'Ann' s, CAST(5 AS INT) n, 2.5 f, CAST('2025-09-22 08:00:00' AS DATETIME) d, X'6162' b, 1.5e0 o") }));
            // fields pairs each column name with a type letter; decimals holds 1 for the third
            // column, 2.5.
            Assert.Equal("s\tS\tn\tn\tf\tf\td\td\tb\tB\to\to", (string)r["fields"]);
            Assert.Equal(1, (int)r["decimals"].ToString()[2]);
            Assert.Equal("Ann,5,2.5,2025-09-22 08:00:00,ab,1.5", string.Join(",", r["rows"][0]));
            // seq is an unsigned BIGINT read as UInt64, and Query answers that with an error text
            // in R rather than E.
            Assert.Equal("Error: UInt64 is not supported", Query(new { sql = Hex("SELECT seq FROM seq_1_to_2") }));
        }

        [Fact]
        public void Query_AsyncSendsBatches()
        {
            var a = Call("Query", JObject.FromObject(new { sql = Hex("SELECT CAST(seq AS INT) n FROM seq_1_to_250"), async = true }).ToString());
            var m = a["M"].ToArray();
            Assert.Equal("TableHeader", (string)m[0]["M"]);
            Assert.Equal(1, (int)JObject.Parse((string)m[0]["A"][1])["fieldCount"]);
            // 250 rows give a header, two client batches of 100, and the last 50 as the return
            // value.
            Assert.Equal(new[] { "TableData/100/1", "TableData/100/101" }, m.Skip(1).Select(x => x["M"] + "/" + JArray.Parse((string)x["A"][1]).Count + "/" + JArray.Parse((string)x["A"][1])[0][0]));
            Assert.Equal(50, JArray.Parse((string)a["R"]).Count);
        }

        [Fact]
        public void Query_ParameterTypes()
        {
            string Row(string sql, string pars, params string[] values) =>
                string.Join(",", JObject.Parse(Query(new { sql = Hex(sql), pars, values = string.Join("`", values) }))["rows"][0]);
            // pars pairs a type letter with a name, and values are joined by backticks. s and d
            // values are hex text, X values are raw hex bytes. A datetime without seconds comes
            // back with :00.
            Assert.Equal("Ann,2025-09-22 08:00:00,ab", Row("SELECT ?a, ?d, ?x", ":sa`:dd`:Xx", Hex("Ann"), Hex("2025-09-22 08:00"), "6162"));
            Assert.Equal("x", Row("SELECT ?a", ":sa`:qb", Hex("x"), Hex("y")));  // an unknown type is left out
        }

        [Fact]
        public void NonQuery_ReturnsLastInsertId()
        {
            Site.Sql("CREATE TABLE IF NOT EXISTS hubtest (Id INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(20))");
            // R is the new row's auto-increment id as text.
            string id = (string)Call("NonQuery", JObject.FromObject(new { sql = Hex("INSERT INTO hubtest(Name) VALUES(?n)"), pars = ":sn", values = Hex("x") }).ToString())["R"];
            Assert.Equal("x", Site.Sql("SELECT Name FROM hubtest WHERE Id=@i", ("i", int.Parse(id))));
        }
    }
}
