using Xunit;

namespace AmsServer.Tests
{
    /// <summary>The searches, password change and record writes of TableController.SearchAndRecord.cs.</summary>
    public class SearchAndRecordTests
    {
        [Fact]
        public void SearchNextAnswersTheFirstRowOfEachMode()
        {
            Site.Table("test_next", "code VARCHAR(20), name VARCHAR(50)");
            Site.Sql("INSERT INTO test_next (code, name) VALUES ('A1', 'Alice'), ('B2', 'Bob'), ('B3', 'Bert')");
            // Pars defaults to the JSON literal null, so a case without parameters sends no list
            // at all.
            string Next(string sql, string op, string cond, string code = "", string pars = "null") => Site.Api("SearchNext3",
                $"{{\"Sql\":\"{sql}\",\"OtherFields\":\"name\",\"TableName\":\"test_next\",\"Operator\":\"{op}\",\"Cond\":\"{cond}\",\"Code\":\"{code}\",\"Pars\":{pars}}}");
            // The answer is a JSON string that holds a JSON array, which is why the quotes are
            // escaped twice.
            Assert.Equal("\"[\\\"Alice\\\"]\"", Next("", "", "code='A1'"));
            // Sql "c" answers the count of matching rows: B2 and B3 start with B, so "2".
            Assert.Equal("\"[\\\"2\\\"]\"", Next("c", "", "code like 'B%'"));
            // With an Operator, Cond names the field compared to Code. Bert is expected only if
            // the inner query's 'Be*' matches it.
            Assert.Equal("\"[\\\"Bert\\\"]\"", Next("select name from (select name, code from test_next where name like 'Be*') x", "=", "code", "B3"));
            // When no row matches, the answer is empty rather than a JSON null. An empty Pars list
            // is accepted.
            Assert.Equal("", Next("", "", "code='Z'", pars: "[]"));
            // Pars is a flat list: each name is followed by its value.
            Assert.Equal("\"[\\\"Bob\\\"]\"", Next("", "", "code = @c", pars: "[\"@c\",\"B2\"]"));
        }

        [Fact]
        public void SearchLikeMatchesEachPartOfTheValueInTurn()
        {
            Site.Table("test_like", "code VARCHAR(20), name VARCHAR(50)");
            Site.Sql("INSERT INTO test_like (code, name) VALUES ('A1', 'Alice'), ('A2', 'Alan'), ('B1', 'Bob')");
            string Like(string value, int isWhere, string cond, string pars = "null") => Site.Api("SearchLike3",
                $"{{\"Sql\":\"\",\"OtherFields\":\"code,name\",\"TableName\":\"test_like\",\"Field\":\"name\",\"Value\":\"{value}\",\"IsWhere\":{isWhere},\"Cond\":\"{cond}\",\"Pars\":{pars}}}");
            // Unlike SearchNext3, the rows come back as a plain JSON array of OtherFields. Alan is
            // listed before Alice.
            Assert.Equal("[[\"A2\",\"Alan\"],[\"A1\",\"Alice\"]]", Like("A", 0, ""));
            // Of the rows holding "A", only Alice also holds "i". With IsWhere 0, Cond starts with
            // "and".
            Assert.Equal("[[\"A1\",\"Alice\"]]", Like("A;i", 0, "and code<>'B1'"));
            // With IsWhere 1, Cond brings its own where clause.
            Assert.Equal("[[\"B1\",\"Bob\"]]", Like("B", 1, " where Id>0", "[]"));
            Assert.Equal("[[\"A2\",\"Alan\"]]", Like("A", 0, "and code <> @c", "[\"@c\",\"A1\"]"));
        }

        [Fact]
        public void ChangePasswordAnswersNoDataWhenTheOldOneIsWrong()
        {
            Site.Table("test_pass", "pp VARCHAR(50)");
            Site.Sql("INSERT INTO test_pass (pp) VALUES ('old')");
            string body = "{\"TableName\":\"test_pass\",\"PpField\":\"pp\",\"UserId\":1,\"OldPp\":\"old\",\"NewPp\":\"new\"}";
            // The right old password answers "null" and writes the new one.
            Assert.Equal("null", Site.Api("ChangePassword3", body));
            Assert.Equal("new", Site.Sql("SELECT pp FROM test_pass"));
            // The same body again is refused with an empty answer, because "old" no longer
            // matches.
            Assert.Equal("", Site.Api("ChangePassword3", body));
        }

        [Fact]
        public void NewRecordInsertsLogsAndRefusesADuplicate()
        {
            Site.Table("test_new", "code VARCHAR(20), note TEXT");
            string New(string pars, string more = "") => Site.Api("NewRecord3",
                $"{{\"TableName\":\"test_new\",\"Pars\":[{pars}],\"ExecPar\":-1,\"UniqIndex\":1,\"UniqCond\":\"1\",\"UserId\":9,\"ActForm\":4,\"ActInfo\":\"t5\"{more}}}");
            // The answer is the new Id as a JSON string, so the quotes are trimmed before the id
            // is used in SQL.
            string id = New(Site.Par("note", "n") + "," + Site.Par("code", "C1")).Trim('"');
            Assert.Equal("C1", Site.Sql("SELECT code FROM test_new WHERE Id=" + id));
            // Each insert logs an oplog row with ActType 1, whose Info is the new id followed by
            // ActInfo in parentheses.
            Assert.Equal($"记录{id}(t5)", Site.Sql("SELECT Info FROM oplog WHERE UserId='9' AND ActForm='4' AND ActType=1 ORDER BY Id DESC LIMIT 1"));
            // The same code a second time is refused with a message that names the field and its
            // value.
            Assert.Equal("\"已存在该数据项: Code(C1)\"", New(Site.Par("note", "n") + "," + Site.Par("code", "C1")));
            // ExecAfter 1 (HandlerTables.ExecAfters) reads field 12 of the eleventh parameter from the end as a byte.
            string pars = Site.Par("note", "0|1|2|3|4|5|6|7|8|9|10|11|F12") + "," + Site.Par("code", "C2") + string.Concat(System.Linq.Enumerable.Repeat("," + Site.Par("x", ""), 9));
            // With "12" in field 12 the byte reads, and the answer is the new id.
            Assert.Matches("^\"\\d+\"$", New(pars.Replace("F12", "12"), ",\"ExecPar\":2,\"ExecAfter\":1"));
            // The code changes to C3 so the duplicate check can't be what fails. "F12" is no byte,
            // so the answer is a 500.
            Assert.StartsWith("500 ", New(pars.Replace("C2", "C3"), ",\"ExecPar\":2,\"ExecAfter\":1"));
        }

        [Fact]
        public void UpdateRecordUpdatesAndRefusesAnotherRowsValue()
        {
            Site.Table("test_upd", "code VARCHAR(20), name VARCHAR(50)");
            Site.Sql("INSERT INTO test_upd (code, name) VALUES ('A1', 'Alice'), ('B2', 'Bob')");
            string Update(string pars) => Site.Api("UpdateRecord3",
                $"{{\"TableName\":\"test_upd\",\"Id\":2,\"Pars\":[{pars}],\"ExecPar\":-1,\"UniqIndex\":100,\"UniqCond\":\"1\",\"UserId\":9,\"ActInfo\":\"t5\"}}");
            // Row 2 keeping its own code B2 is no duplicate. The answer is one changed row.
            Assert.Equal("\"1\"", Update(Site.Par("code", "B2") + "," + Site.Par("name", "Bobby")));
            Assert.Equal("Bobby", Site.Sql("SELECT name FROM test_upd WHERE Id=2"));
            // A1 belongs to row 1, so row 2 may not take it.
            Assert.Equal("\"已存在该数据项: Code(A1)\"", Update(Site.Par("code", "A1") + "," + Site.Par("name", "Al")));
        }
    }
}
