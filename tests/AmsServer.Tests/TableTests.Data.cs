using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Xunit;

namespace AmsServer.Tests
{
    /// <summary>The routes of TableController.cs that write, and the query, upload and signature routes.</summary>
    public partial class TableTests
    {
        static void Rows(string values)
        {
            Site.Sql("CREATE TABLE IF NOT EXISTS test_rows (id INT PRIMARY KEY AUTO_INCREMENT, wcode VARCHAR(20), wdesc VARCHAR(50))");
            // TRUNCATE restarts AUTO_INCREMENT, so after the row with id 1 the next insert gets id
            // 2.
            Site.Sql("TRUNCATE test_rows; INSERT INTO test_rows VALUES " + values);
        }

        static object Row(int id) => Site.Sql("SELECT CONCAT_WS(',', wcode, wdesc) FROM test_rows WHERE id = " + id);

        /// <summary>Runs route with the SQL log on: its answer adds the last statement.</summary>
        static void Logged(string route, object body, string answer, string sql)
        {
            Set("Config", "DynamicLog", "yes");
            // The finally turns the log off even when the assertion fails, so later tests don't
            // get the statement appended to their answers.
            try { Assert.Equal(answer + " " + sql, Post(route, body, true)); }
            finally { Unset("DynamicLog"); }
        }

        [Fact]
        public void NewRecord()
        {
            Rows("(1, 'A', 'a')");
            var body = new { TableName = "test_rows", Pars = new[] { P("wcode", 0, "Čé"), P("wdesc", 0, "new") } };
            Assert.Equal("2", Post("newrecord", body, true));
            // "Čé" is stored as "Ce": the accents are gone before the write.
            Assert.Equal("Ce,new", Row(2));
            // Values show up quoted inside the logged statement. This second insert gets id 3.
            Logged("newrecord", body, "3", "insert into test_rows set wcode = 'Ce', wdesc = 'new'; select last_insert_id()");
            // Type 1 is a number. Id 1 already exists, so MariaDB's duplicate error follows "err ^
            // ".
            Assert.StartsWith("err ^ Duplicate entry", Post("newrecord", new { TableName = "test_rows", Pars = new[] { P("id", 1, "1") } }, true));
        }

        [Fact]
        public void UpdateRecord()
        {
            Rows("(1, 'A', 'a')");
            // The type 1 id parameter becomes the where clause; the others go into the set list.
            var body = new { TableName = "test_rows", Pars = new[] { P("id", 1, "1"), P("wdesc", 0, "Zoë") } };
            Assert.Equal("1", Post("updaterecord", body, true));
            Assert.Equal("A,Zoe", Row(1));
            Logged("updaterecord", body, "1", "update test_rows set wdesc = 'Zoe' where id = 1");
        }

        /// <summary>
        /// The statement travels as base64, and param(:name) marks where each parameter goes.
        /// </summary>
        static object Statement(string sql, params object[] pars) => new { Sql = Site.B64(sql), Pars = pars };

        [Fact]
        public void UpdateField()
        {
            Rows("(1, 'A', 'a')");
            var body = Statement("update test_rows set wdesc = param(:d) where id = 1", P("d", 0, "one"));
            Assert.Equal("1", Post("updatefield", body, true));
            Assert.Equal("A,one", Row(1));
            Logged("updatefield", body, "1", "update test_rows set wdesc = 'one' where id = 1");
        }

        [Fact]
        public void UpdateFields()
        {
            Rows("(1, 'A', 'a'), (2, 'B', 'b')");
            // One parameter used twice fills both places. Id > 0 matches both rows, so the answer
            // is 2.
            var body = Statement("update test_rows set wcode = param(:c), wdesc = param(:c) where id > param(:i)", P("c", 0, "x"), P("i", 1, "0"));
            Assert.Equal("2", Post("updatefields", body, true));
            Assert.Equal("x,x", Row(2));
            Logged("updatefields", body, "2", "update test_rows set wcode = 'x', wdesc = 'x' where id > 0");
        }

        [Fact]
        public void DeleteRecord()
        {
            Rows("(1, 'A', 'a'), (2, 'B', 'b')");
            var body = Statement("delete from test_rows where id = param(:i)", P("i", 1, "2"));
            Assert.Equal("1", Post("deleterecord", body, true));
            Assert.Null(Row(2));
            // Row 2 was deleted above, so the logged run deletes nothing and answers 0.
            Logged("deleterecord", body, "0", "delete from test_rows where id = 2");
        }

        [Fact]
        public void NonQuery()
        {
            Rows("(1, 'A', 'a')");
            var body = Statement("update test_rows set wdesc = param(:d)", P("d", 0, "nq"));
            Assert.Equal("1", Post("nonquery", body, true));
            Assert.Equal("A,nq", Row(1));
            Logged("nonquery", body, "1", "update test_rows set wdesc = 'nq'");
            Assert.StartsWith("err ^ ", Post("nonquery", Statement("update nowhere set x = 1"), true));
        }

        [Fact]
        public void TranNumbersReadParamsWhateverTheOtherRequestsRead()
        {
            // tranNo is the year followed by the year before it padded to six digits, e.g. 2025
            // gives "2025002024".
            string year = DateTime.Now.Year.ToString(), exist = "\x01" + year + "\x01", tranNo = year + (int.Parse(year) - 1).ToString("000000");
            string search = "{\"TableName\":\"test_items\",\"OtherFields\":\"\",\"Cond\":\"\",\"Id\":2}";
            // Params is reset to a single row with date 0, so newtranid below finds exactly that
            // row.
            Site.Sql("DELETE FROM params; INSERT INTO params (date, wncanceled) VALUES (0, 0)");
            Assert.Equal(exist, Post("tranexist", new { }));
            Site.Post("searchid", search, true);
            Assert.Equal(exist, Post("tranexist", new { }));
            // Module lists the fields separated by " ^ " and Condition supplies the from clause.
            // The answer is the row's id and date 0.
            Assert.Equal(Site.Sql("SELECT id FROM params") + ",0", Post("newtranid", new { Module = "id ^ date", Condition = "from params where date = 0" }, true));
            // Neither searchid nor newtranid changes what tranexist answers.
            Assert.Equal(exist, Post("tranexist", new { }));
            // Ten newtranno beside ten searchid at once. The year's columns are numbers, so their values are the years themselves.
            var calls = Enumerable.Range(0, 20).Select(i => Site.Http.SendAsync(new HttpRequestMessage(HttpMethod.Post, i % 2 == 0 ? "newtranno" : "searchid")
                { Content = new StringContent(i % 2 == 0 ? "{}" : search), Headers = { Authorization = Site.Basic() } })).ToArray();
            // Even indices are newtranno and odd ones searchid, all sent before any answer is
            // awaited.
            Assert.All(calls, c => Assert.Equal(200, (int)c.Result.StatusCode));
            // All ten newtranno calls answer the same number.
            Assert.All(calls.Where((_, i) => i % 2 == 0), c => Assert.Equal(tranNo, Txt(c.Result.Content.ReadAsStringAsync().Result)));
            Assert.All(calls.Where((_, i) => i % 2 == 1), c => Assert.StartsWith("{\"RecCount\":1,", c.Result.Content.ReadAsStringAsync().Result));
        }

        static object Sql(string sql, string memtable = null, params object[] pars) => new { Sql = sql, Memtable = memtable, Pars = pars };

        [Fact]
        public void Query()
        {
            var token = JsonConvert.DeserializeObject<dynamic>(Site.Post("query", JsonConvert.SerializeObject(
                Sql(Site.B64("select id, wcode from test_items where id < param(:n) order by id"), "m", P("n", 1, "3"))), true));
            Assert.Equal("m", (string)token.Table);
            // Ids below 3 give two rows, and every value, including the id, comes back as a
            // string.
            Assert.Equal("[\"id\",\"wcode\"]|[[\"1\",\"A1\"],[\"2\",\"A2\"]]", JsonConvert.SerializeObject(token.Fields) + "|" + JsonConvert.SerializeObject(token.Rows));
            // The analyzer's statement is not one that MariaDB knows.
            Assert.StartsWith("500 err ^ You have an error in your SQL syntax", Post("query", new { Sql = "select 1", Analyzer = true }, true));
        }

        [Fact]
        public void QueryProgress() => Assert.Equal("null", Post("queryprogress", new { }));

        [Fact]
        public void Queries() =>
            Assert.Equal("[{\"Table\":\"a\",\"Fields\":[\"wcode\"],\"Rows\":[[\"A1\"]],\"CalConnection\":0.0},{\"Table\":null,\"Fields\":[\"n\"],\"Rows\":[[\"3\"]],\"CalConnection\":0.0}]",
                Post("queries", new[] { Sql("select wcode from test_items where id = 1", "a"), Sql("select count(*) n from test_items") }, true));

        /// <summary>
        /// Ids 2 and 3 match, and only the first row in order comes back.
        /// </summary>
        [Fact]
        public void QueryRow() => Assert.Equal("2,A2", Post("queryrow", Sql("select id, wcode from test_items where id > param(:i) order by id", null, P("i", 1, "1")), true));

        [Fact]
        public void QueryCol() => Assert.Equal("A1/A2/B1", Post("querycol", Sql("select wcode from test_items order by id"), true));

        [Fact]
        public void QueryScalar() => Assert.Equal("banana", Post("queryscalar", Sql("select wdesc from test_items where wcode = param(:c)", null, P("c", 0, "B1")), true));

        /// <summary>
        /// This route is posted without credentials.
        /// </summary>
        [Fact]
        public void IdFromField() => Assert.Equal("3", Post("idfromfld", new { Select = "test_items.wcode", Value = "B1" }));

        [Fact]
        public void FieldFromId() => Assert.Equal("avocado", Post("fldfromid", new { Sql = "select wdesc from test_items where id = 2" }, true));

        [Fact]
        public void FieldsFromId() => Assert.Equal("A1,apple/A2,avocado", Post("fldsfromid", new { OtherFields = "wcode ^ wdesc", Condition = "from test_items where id < 3" }, true));

        [Fact]
        public void CheckExist() => Assert.Equal("1", Post("checkexist", new { OtherFields = "select count(*) from test_items where wcode = param(:p)", Condition = "B1" }, true));

        [Fact]
        public void IdName()
        {
            Assert.Equal("1", Post("idname", new { OtherFields = "id", Condition = "from test_items where wdesc = 'apple'" }, true));
        }

        /// <summary>
        /// BaseDirectory must hold "/tests/"; otherwise LastIndexOf gives -1 and Substring throws.
        /// </summary>
        static readonly string UploadFolder = Path.Combine(AppContext.BaseDirectory.Substring(0, AppContext.BaseDirectory.LastIndexOf("/tests/")), "src/upload/file");

        static string Upload(string table, string name, string content) =>
            Txt(Site.PostForm("uploadfile", System.Text.Encoding.UTF8.GetBytes(content), "data.txt", true, ("id", "1"), ("name", name), ("table", table)));

        /// <summary>A new table for uploads with the given reading.</summary>
        static void UploadTable(string table, string reading, string first = "c1")
        {
            // The UNIQUE pair gives each upload table the same key shape whichever the first
            // column is.
            Site.Sql($"DROP TABLE IF EXISTS {table}; CREATE TABLE {table} ({first} VARCHAR(20), c2 VARCHAR(20), c3 VARCHAR(20), UNIQUE ({first}, c2))");
            Set("Upload", table, reading);
        }

        static object Stored(string table) => Site.Sql("SELECT IFNULL(GROUP_CONCAT(r ORDER BY r SEPARATOR '|'), '') FROM " +
            $"(SELECT CONCAT_WS(',', {(table == "up_film" ? "filename" : "c1")}, c2, c3) r FROM {table}) x");

        /// <summary>
        /// The answer is the name, the content length and, for readings that store rows, the row
        /// count, e.g. "a\tb\nc\td\n" gives "up_bio.txt ^ 8 ^ 2". An empty reading stores no rows.
        /// </summary>
        [Theory]
        [InlineData("", "a\tb\n", " ^ 0", "")]
        [InlineData("BIO", "a\tb\nc\td\n", " ^ 2", "a,b|c,d")]
        [InlineData("BIO_FILM", "a\tb\nc\td\n", " ^ 2", "1,a,b|1,c,d")]
        [InlineData("CES", "a,b\r\nc,d\r\ne,f,g\r\n", " ^ 3", "a,b|c,d|e,f,g")]
        [InlineData("FILM", "xyz", "", "up_film.txt,xyz")]
        public void UploadFileStoresTheFileAndItsRows(string reading, string content, string rows, string stored)
        {
            string table = "up_" + (reading == "" ? "none" : reading.ToLower()), name = table + ".txt";
            // A table with a filename column keeps files: its answer leaves the rows out.
            UploadTable(table, reading, reading == "FILM" ? "filename" : "c1");
            // A name given with a folder is stored under its own name in the upload folder.
            Assert.Equal($"{name} ^ {content.Length}{rows}", Upload(table, "client/" + name, content));
            Assert.Equal(content, File.ReadAllText(Path.Combine(UploadFolder, name)));
            Assert.Equal(stored, Stored(table));
        }

        [Fact]
        public void UploadFileWithAScheduleReadingStoresTheTableOrTheMonth()
        {
            Assert.Equal("err ^ invalid post", Post("uploadfile", "{}", true));
            UploadTable("up_order_schedule", "ORDER_SCHEDULE");
            Site.Sql("INSERT INTO up_order_schedule VALUES ('b', 'y', NULL), ('a', 'x', NULL)");
            // The content "-" is not read: the answer counts the table's two rows, and the rows
            // stay as they were.
            Assert.Equal("up_order.txt ^ 1 ^ 2", Upload("up_order_schedule", "up_order.txt", "-"));
            Assert.Equal("a,x|b,y", Stored("up_order_schedule"));
            UploadTable("up_schedule", "SCHEDULE_CONSTRUCTION");
            int days = DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month);
            // One row is written per day of the current month, starting at its first day at
            // midnight, e.g. 30 rows in a 30-day month.
            Assert.Equal("up_schedule.txt ^ 1 ^ " + days, Upload("up_schedule", "up_schedule.txt", "-"));
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-01") + " 00:00:00", Site.Sql("SELECT MIN(c1) FROM up_schedule"));
            Assert.Equal((long)days, Site.Sql("SELECT COUNT(*) FROM up_schedule"));
        }

        [Fact]
        public void UploadResultAnswersTheDoneUploadOrShelvesAnEmptyOne()
        {
            UploadTable("up_result", "BIO");
            Upload("up_result", "up_result.txt", "a\tb\n");
            // "a\tb\n" is 4 characters long, so the size 4 in the query matches.
            Assert.Matches($@"^ \^ 4 \^  \^ {Today} \^ \d\d:\d\d:\d\d \^ 4$", Post("uploadresult?size=4", new { }, true));
            // Nothing was read from an empty file: the upload is to be redone, its file shelved.
            Upload("up_result", "up_empty.txt", "");
            string redo = Post("uploadresult", new { }, true);
            // The shelved file keeps its name plus a 14-digit suffix, and the test deletes it.
            Assert.Matches(@"^up_empty\.txt\.\d{14} \^ 0 \^  \^  \^  \^ 0$", redo);
            File.Delete(Path.Combine(UploadFolder, redo.Split(' ')[0]));
        }

        [Fact]
        public void Progress() => Assert.Equal("inprogress", Post("progress", new { }));

        [Fact]
        public void MarkValueMarksTheRowsOfTheTableItNamesRead()
        {
            Site.Sql("DROP TABLE IF EXISTS meters; CREATE TABLE meters (meter_status VARCHAR(10), readdate VARCHAR(8), readtime VARCHAR(8))");
            Site.Sql("INSERT INTO meters (meter_status) VALUES ('NEW'), ('NEW')");
            // The body is the bare table name. Every NEW row becomes READ with today's date and a
            // time within 60 seconds of now.
            Assert.Equal("accept", Post("markvalue", "meters", true));
            Assert.Equal(2L, Site.Sql("SELECT COUNT(*) FROM meters WHERE meter_status = 'READ' AND readdate = @d AND ABS(TIMESTAMPDIFF(SECOND, CONCAT(CURDATE(), ' ', readtime), NOW())) < 60", ("d", Today)));
        }

        [Fact]
        public void CountSubAccts()
        {
            // The user's name is no id, so it finds the row with id 0.
            Site.Sql("REPLACE INTO sys_params VALUES (0, 900000077); DELETE FROM tbl_subac");
            Site.Sql("INSERT INTO tbl_subac (wn, signdate) VALUES (900000077, 20200101), (900000077, 20200102), (900000077, 29990101), (900000078, 20200101)");
            // Of account 900000077's three rows, the one dated 29990101 is left out, and 900000078
            // is another account, so the count is 2.
            Assert.Equal("2", Post("countsubaccts", new { }, true));
        }

        [Fact]
        public void SaveSignatories()
        {
            Site.Sql("TRUNCATE tbl_signatories; INSERT INTO tbl_signatories (wn, signtyp, wname, signdoc, signrole, signdate, a, b, c) VALUES " +
                "(1, 'chk', 'Ann', 'PO', 'checker', 20260101, 11, 0, 0), (2, 'apr', 'Ben', 'PO', 'approver', 20260102, 0, 12, 0), (3, 'prp', 'Cy', 'PO', 'preparer', 20260103, 0, 0, 13)");
            string id = Site.Sql("SELECT mssId FROM mssuser WHERE mssUser = @u", ("u", Site.User)).ToString();
            // The answer ends with the eight-digit row count: the three rows inserted here.
            Assert.Matches("^" + Today + @"\d{4}" + id + "00000003$", Post("savesignatories", new { }, true));
            // Each call adds three rows, 3 to 6. With ids given, the copies take them as wn.
            Assert.Matches("^" + Today + @"\d{4}" + id + "00000006$", Post("savesignatories", new { idCheckedBy = 11, idApprovedBy = 12, idPreparedBy = 13 }, true));
            // Signid 5 is the second copy, the approver, with wn 12 from idApprovedBy.
            Assert.Equal("12,apr,Ben,PO,approver,20260102", Site.Sql("SELECT CONCAT_WS(',', wn, signtyp, wname, signdoc, signrole, signdate) FROM tbl_signatories WHERE signid = 5"));
        }

        [Fact]
        public void NewCode()
        {
            Site.Sql("DELETE FROM is_code; INSERT INTO is_code (id, wcode, wdesc, pp2, pp3, pp4) VALUES ('3', 'C2', 'second', CURDATE(), 'h2', 5)");
            string day = DateTime.Now.ToString("yyyy-MM-dd");
            var code = new { Pp = "C1", Condition = "1", Pp3 = "h1", Sql = "wcode = 'C1', wdesc = 'first', pp3 = 'h1', pp2 = curdate(), pp4 = 5" };
            Assert.Equal("0,C1,first,," + day + ",h1,5,0", Post("newcode", code));
            // A Pp3 other than the stored "h1" answers empty.
            Assert.Equal("", Post("newcode", new { code.Pp, code.Condition, Pp3 = "bad" }));
            // Asked again, the stored C1 answers in another layout, with id "[1]1".
            Assert.Equal("[1]1,C1,first,5," + day + ",0", Post("newcode", code));
            // A found code with an id from 1 to 8 takes the branch's mark and the user.
            Assert.Equal("3,C2,second,," + day + ",h2,5,0", Post("newcode", new { Pp = "C2", Condition = "1", Pp3 = "h2" }, true));
            Assert.Equal("[1]1," + Site.Sql("SELECT mssId FROM mssuser WHERE mssUser = @u", ("u", Site.User)),
                Site.Sql("SELECT CONCAT_WS(',', id, pp0) FROM is_code WHERE wcode = 'C2'"));
        }
    }
}
