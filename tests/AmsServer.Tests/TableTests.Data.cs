using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Xunit;

namespace AmsServer.Tests
{
    /// <summary>The routes of TableController.cs that write, and the query, upload and signature routes.</summary>
    public partial class TableTests
    {
        static void Rows(string values)
        {
            Site.Sql("CREATE TABLE IF NOT EXISTS t4_rows (id INT PRIMARY KEY AUTO_INCREMENT, wcode VARCHAR(20), wdesc VARCHAR(50))");
            Site.Sql("TRUNCATE t4_rows; INSERT INTO t4_rows VALUES " + values);
        }

        static object Row(int id) => Site.Sql("SELECT CONCAT_WS(',', wcode, wdesc) FROM t4_rows WHERE id = " + id);

        /// <summary>Runs route with and without the SQL log: the log's answer adds the last statement.</summary>
        static void Logged(string route, object body, string answer, string sql)
        {
            Assert.StartsWith("401", Post(route, body));
            Set("Config", "DynamicLog", "yes");
            try { Assert.Equal(answer + " " + sql, Post(route, body, true)); }
            finally { Unset("DynamicLog"); }
        }

        [Fact]
        public void NewRecord()
        {
            Rows("(1, 'A', 'a')");
            var body = new { TableName = "t4_rows", Pars = new[] { P("wcode", 0, "Čé"), P("wdesc", 0, "new") } };
            Assert.Equal("2", Post("newrecord", body, true));
            Assert.Equal("Ce,new", Row(2));
            Logged("newrecord", body, "3", "insert into t4_rows set wcode = 'Ce', wdesc = 'new'; select last_insert_id()");
            Assert.StartsWith("err ^ Duplicate entry", Post("newrecord", new { TableName = "t4_rows", Pars = new[] { P("id", 1, "1") } }, true));
        }

        [Fact]
        public void UpdateRecord()
        {
            Rows("(1, 'A', 'a')");
            var body = new { TableName = "t4_rows", Pars = new[] { P("id", 1, "1"), P("wdesc", 0, "Zoë") } };
            Assert.Equal("1", Post("updaterecord", body, true));
            Assert.Equal("A,Zoe", Row(1));
            Logged("updaterecord", body, "1", "update t4_rows set wdesc = 'Zoe' where id = 1");
        }

        static object Statement(string sql, params object[] pars) => new { Sql = Site.B64(sql), Pars = pars };

        [Fact]
        public void UpdateField()
        {
            Rows("(1, 'A', 'a')");
            var body = Statement("update t4_rows set wdesc = param(:d) where id = 1", P("d", 0, "one"));
            Assert.Equal("1", Post("updatefield", body, true));
            Assert.Equal("A,one", Row(1));
            Logged("updatefield", body, "1", "update t4_rows set wdesc = 'one' where id = 1");
        }

        [Fact]
        public void UpdateFields()
        {
            Rows("(1, 'A', 'a'), (2, 'B', 'b')");
            var body = Statement("update t4_rows set wcode = param(:c), wdesc = param(:c) where id > param(:i)", P("c", 0, "x"), P("i", 1, "0"));
            Assert.Equal("2", Post("updatefields", body, true));
            Assert.Equal("x,x", Row(2));
            Logged("updatefields", body, "2", "update t4_rows set wcode = 'x', wdesc = 'x' where id > 0");
        }

        [Fact]
        public void DeleteRecord()
        {
            Rows("(1, 'A', 'a'), (2, 'B', 'b')");
            var body = Statement("delete from t4_rows where id = param(:i)", P("i", 1, "2"));
            Assert.Equal("1", Post("deleterecord", body, true));
            Assert.Null(Row(2));
            Logged("deleterecord", body, "0", "delete from t4_rows where id = 2");
        }

        [Fact]
        public void NonQuery()
        {
            Rows("(1, 'A', 'a')");
            var body = Statement("update t4_rows set wdesc = param(:d)", P("d", 0, "nq"));
            Assert.Equal("1", Post("nonquery", body, true));
            Assert.Equal("A,nq", Row(1));
            Logged("nonquery", body, "1", "update t4_rows set wdesc = 'nq'");
            Assert.StartsWith("err ^ ", Post("nonquery", Statement("update nowhere set x = 1"), true));
        }

        [Fact]
        public void TranNumbers()
        {
            string year = DateTime.Now.Year.ToString();
            Site.Sql("DELETE FROM params; INSERT INTO params (date, wncanceled) VALUES (0, 0)");
            Assert.StartsWith("401", Post("newtranid", new { Module = "id", Condition = "from params" }));
            Assert.Equal(Site.Sql("SELECT id FROM params") + ",0", Post("newtranid", new { Module = "id ^ date", Condition = "from params where date = 0" }, true));
            // The year's columns are numbers, so their values are the years themselves.
            Assert.Equal(year + (int.Parse(year) - 1).ToString("000000"), Post("newtranno", new { }, true));
            Assert.Equal("\x01" + year + "\x01", Post("tranexist", new { }));
        }

        static object Sql(string sql, string memtable = null, params object[] pars) => new { Sql = sql, Memtable = memtable, Pars = pars };

        [Fact]
        public void Query()
        {
            var token = JsonConvert.DeserializeObject<dynamic>(Site.Post("query", JsonConvert.SerializeObject(
                Sql(Site.B64("select id, wcode from t4_items where id < param(:n) order by id"), "m", P("n", 1, "3")))));
            Assert.Equal("m", (string)token.Table);
            Assert.Equal("[\"id\",\"wcode\"]|[[\"1\",\"A1\"],[\"2\",\"A2\"]]", JsonConvert.SerializeObject(token.Fields) + "|" + JsonConvert.SerializeObject(token.Rows));
            // The analyzer's statement is not one that MariaDB knows.
            Assert.StartsWith("500 err ^ You have an error in your SQL syntax", Post("query", new { Sql = "select 1", Analyzer = true }));
        }

        [Fact]
        public void QueryProgress() => Assert.Equal("null", Post("queryprogress", new { }));

        [Fact]
        public void Queries() =>
            Assert.Equal("[{\"Table\":\"a\",\"Fields\":[\"wcode\"],\"Rows\":[[\"A1\"]],\"CalConnection\":0.0},{\"Table\":null,\"Fields\":[\"n\"],\"Rows\":[[\"3\"]],\"CalConnection\":0.0}]",
                Post("queries", new[] { Sql("select wcode from t4_items where id = 1", "a"), Sql("select count(*) n from t4_items") }));

        [Fact]
        public void QueryRow() => Assert.Equal("2,A2", Post("queryrow", Sql("select id, wcode from t4_items where id > param(:i) order by id", null, P("i", 1, "1"))));

        [Fact]
        public void QueryCol() => Assert.Equal("A1/A2/B1", Post("querycol", Sql("select wcode from t4_items order by id")));

        [Fact]
        public void QueryScalar() => Assert.Equal("banana", Post("queryscalar", Sql("select wdesc from t4_items where wcode = param(:c)", null, P("c", 0, "B1"))));

        [Fact]
        public void IdFromField() => Assert.Equal("3", Post("idfromfld", new { Select = "t4_items.wcode", Value = "B1" }));

        [Fact]
        public void FieldFromId() => Assert.Equal("avocado", Post("fldfromid", new { Sql = "select wdesc from t4_items where id = 2" }));

        [Fact]
        public void FieldsFromId() => Assert.Equal("A1,apple/A2,avocado", Post("fldsfromid", new { OtherFields = "wcode ^ wdesc", Condition = "from t4_items where id < 3" }));

        [Fact]
        public void CheckExist() => Assert.Equal("1", Post("checkexist", new { OtherFields = "select count(*) from t4_items where wcode = param(:p)", Condition = "B1" }));

        [Fact]
        public void IdName()
        {
            Assert.StartsWith("401", Post("idname", new { }));
            Assert.Equal("1", Post("idname", new { OtherFields = "id", Condition = "from t4_items where wdesc = 'apple'" }, true));
        }

        static string Upload(string table, string name)
        {
            var form = new MultipartFormDataContent { { new StringContent("1"), "id" }, { new StringContent(name), "name" }, { new StringContent(table), "table" },
                { new ByteArrayContent(new byte[] { 65, 9, 66, 10 }), "file", "data.txt" } };
            var req = new HttpRequestMessage(HttpMethod.Post, "uploadfile") { Content = form };
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Site.B64(Site.User + ":" + Site.Password));
            return Txt(http.SendAsync(req).Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void UploadFile()
        {
            Assert.Equal("err ^ invalid post", Post("uploadfile", "{}", true));
            Site.Sql("DELETE FROM t4_bio");
            // This host hands UploadFile the request's stream already read, so the stored file is empty:
            // the file readings find no lines, FILM stores the file's name, the schedules the table and the month.
            int days = DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month);
            foreach (var (kind, rows) in new[] { ("", 0), ("BIO", 0), ("CES", 0), ("BIO_FILM", 0), ("FILM", 1), ("ORDER_SCHEDULE", 1), ("SCHEDULE_CONSTRUCTION", days) })
            {
                Set("Upload", "t4_bio", kind);
                Assert.Equal("t4up.txt ^ 0 ^ " + rows, Upload("t4_bio", "t4up.txt"));
            }
            Assert.Equal(days + 1L, Site.Sql("SELECT COUNT(*) FROM t4_bio"));
            Assert.Equal("", Site.Sql("SELECT c2 FROM t4_bio WHERE c1 = 't4up.txt'"));
        }

        [Fact]
        public void UploadResult()
        {
            Upload("t4_bio", "t4res.txt");
            string folder = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "src/upload/file")))
                folder = Path.GetDirectoryName(folder);
            File.WriteAllText(Path.Combine(folder, "src/upload/file/t4res.txt"), "part");
            // Nothing was read, so the upload is to be redone: its file is shelved.
            string[] answer = Post("uploadresult", new { }, true).Split('^');
            Assert.StartsWith("t4res.txt.", answer[0]);
            Assert.Equal(" 0 |  |  |  | 0", string.Join("|", answer, 1, 5));
            File.Delete(Path.Combine(folder, "src/upload/file", answer[0].Trim()));
        }

        [Fact]
        public void Progress() => Assert.Equal("inprogress", Post("progress", new { }));

        [Fact]
        public void MarkTime()
        {
            Assert.StartsWith("401", Post("marktime", new { }));
            Assert.Equal("", Post("marktime", new { }, true));
        }

        [Fact]
        public void MarkValue()
        {
            Assert.StartsWith("401", Post("markvalue", new { }));
            Assert.Equal("accept", Post("markvalue", new { }, true));
        }

        [Fact]
        public void CountSubAccts()
        {
            // The user's name is no id, so it finds the row with id 0.
            Site.Sql("REPLACE INTO sys_params VALUES (0, 900000077); DELETE FROM tbl_subac");
            Site.Sql("INSERT INTO tbl_subac (wn, signdate) VALUES (900000077, 20200101), (900000077, 20200102), (900000077, 29990101), (900000078, 20200101)");
            Assert.Equal("2", Post("countsubaccts", new { }, true));
        }

        [Fact]
        public void SaveSignatories()
        {
            Site.Sql("TRUNCATE tbl_signatories; INSERT INTO tbl_signatories (wn, signtyp, wname, signdoc, signrole, signdate, a, b, c) VALUES " +
                "(1, 'chk', 'Ann', 'PO', 'checker', 20260101, 11, 0, 0), (2, 'apr', 'Ben', 'PO', 'approver', 20260102, 0, 12, 0), (3, 'prp', 'Cy', 'PO', 'preparer', 20260103, 0, 0, 13)");
            string id = Site.Sql("SELECT mssId FROM mssuser WHERE mssUser = @u", ("u", Site.User)).ToString();
            Assert.Matches("^" + Today + @"\d{4}" + id + "00000003$", Post("savesignatories", new { }, true));
            Assert.Matches("^" + Today + @"\d{4}" + id + "00000006$", Post("savesignatories", new { idCheckedBy = 11, idApprovedBy = 12, idPreparedBy = 13 }, true));
            Assert.Equal("12,apr,Ben,PO,approver,20260102", Site.Sql("SELECT CONCAT_WS(',', wn, signtyp, wname, signdoc, signrole, signdate) FROM tbl_signatories WHERE signid = 5"));
        }

        [Fact]
        public void NewCode()
        {
            Site.Sql("DELETE FROM is_code; INSERT INTO is_code (id, wcode, wdesc, pp2, pp3, pp4) VALUES ('3', 'C2', 'second', CURDATE(), 'h2', 5)");
            string day = DateTime.Now.ToString("yyyy-MM-dd");
            var code = new { Pp = "C1", Condition = "1", Pp3 = "h1", Sql = "wcode = 'C1', wdesc = 'first', pp3 = 'h1', pp2 = curdate(), pp4 = 5" };
            Assert.Equal("0,C1,first,," + day + ",h1,5,0", Post("newcode", code));
            Assert.Equal("", Post("newcode", new { code.Pp, code.Condition, Pp3 = "bad" }));
            Assert.Equal("[1]1,C1,first,5," + day + ",0", Post("newcode", code));
            // A found code with an id from 1 to 8 takes the branch's mark and the user.
            Assert.Equal("3,C2,second,," + day + ",h2,5,0", Post("newcode", new { Pp = "C2", Condition = "1", Pp3 = "h2" }, true));
            Assert.Equal("[1]1," + Site.Sql("SELECT mssId FROM mssuser WHERE mssUser = @u", ("u", Site.User)),
                Site.Sql("SELECT CONCAT_WS(',', id, pp0) FROM is_code WHERE wcode = 'C2'"));
        }
    }
}
