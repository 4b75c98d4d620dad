using System.Net.Http;
using Xunit;

namespace AmsServer.Tests
{
    /// <summary>Calls of the TableController pieces at /api/table/&lt;action&gt;, and their tables.</summary>
    public static class Pieces
    {
        public static string Api(string action, string body, HttpMethod method = null) => Site.Send(method ?? HttpMethod.Post, "api/table/" + action, body);

        /// <summary>A new table name (dropped first) with the given columns after an auto id.</summary>
        public static void Table(string name, string columns) =>
            Site.Sql($"DROP TABLE IF EXISTS {name}; CREATE TABLE {name} (Id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY, {columns})");

        public static string Par(string name, object value, int type = 0) => $"{{\"Name\":\"{name}\",\"Type\":{type},\"Value\":\"{value}\"}}";
    }

    public class Pieces3Tests
    {
        [Fact]
        public void SearchNextAnswersTheFirstRowOfEachMode()
        {
            Pieces.Table("t5_next", "code VARCHAR(20), name VARCHAR(50)");
            Site.Sql("INSERT INTO t5_next (code, name) VALUES ('A1', 'Alice'), ('B2', 'Bob'), ('B3', 'Bert')");
            string Next(string sql, string op, string cond, string code = "", string pars = "null") => Pieces.Api("SearchNext3",
                $"{{\"Sql\":\"{sql}\",\"OtherFields\":\"name\",\"TableName\":\"t5_next\",\"Operator\":\"{op}\",\"Cond\":\"{cond}\",\"Code\":\"{code}\",\"Pars\":{pars}}}");
            Assert.Equal("\"[\\\"Alice\\\"]\"", Next("", "", "code='A1'"));
            Assert.Equal("\"[\\\"2\\\"]\"", Next("c", "", "code like 'B%'"));
            Assert.Equal("\"[\\\"Bert\\\"]\"", Next("select name from (select name, code from t5_next where name like 'Be*') x", "=", "code", "B3"));
            Assert.Equal("", Next("", "", "code='Z'", pars: "[]"));
            Assert.Equal("\"[\\\"Bob\\\"]\"", Next("", "", "code = @c", pars: "[\"@c\",\"B2\"]"));
        }

        [Fact]
        public void SearchLikeMatchesEachPartOfTheValueInTurn()
        {
            Pieces.Table("t5_like", "code VARCHAR(20), name VARCHAR(50)");
            Site.Sql("INSERT INTO t5_like (code, name) VALUES ('A1', 'Alice'), ('A2', 'Alan'), ('B1', 'Bob')");
            string Like(string value, int isWhere, string cond, string pars = "null") => Pieces.Api("SearchLike3",
                $"{{\"Sql\":\"\",\"OtherFields\":\"code,name\",\"TableName\":\"t5_like\",\"Field\":\"name\",\"Value\":\"{value}\",\"IsWhere\":{isWhere},\"Cond\":\"{cond}\",\"Pars\":{pars}}}");
            Assert.Equal("[[\"A2\",\"Alan\"],[\"A1\",\"Alice\"]]", Like("A", 0, ""));
            Assert.Equal("[[\"A1\",\"Alice\"]]", Like("A;i", 0, "and code<>'B1'"));
            Assert.Equal("[[\"B1\",\"Bob\"]]", Like("B", 1, " where Id>0", "[]"));
            Assert.Equal("[[\"A2\",\"Alan\"]]", Like("A", 0, "and code <> @c", "[\"@c\",\"A1\"]"));
        }

        [Fact]
        public void ChangePasswordAnswersNoDataWhenTheOldOneIsWrong()
        {
            Pieces.Table("t5_pass", "pp VARCHAR(50)");
            Site.Sql("INSERT INTO t5_pass (pp) VALUES ('old')");
            string body = "{\"TableName\":\"t5_pass\",\"PpField\":\"pp\",\"UserId\":1,\"OldPp\":\"old\",\"NewPp\":\"new\"}";
            Assert.Equal("null", Pieces.Api("ChangePassword3", body));
            Assert.Equal("new", Site.Sql("SELECT pp FROM t5_pass"));
            Assert.Equal("", Pieces.Api("ChangePassword3", body));
        }

        [Fact]
        public void NewRecordInsertsLogsAndRefusesADuplicate()
        {
            Pieces.Table("t5_new", "code VARCHAR(20), note TEXT");
            string New(string pars, string more = "") => Pieces.Api("NewRecord3",
                $"{{\"TableName\":\"t5_new\",\"Pars\":[{pars}],\"ExecPar\":-1,\"UniqIndex\":1,\"UniqCond\":\"1\",\"UserId\":9,\"ActForm\":4,\"ActInfo\":\"t5\"{more}}}");
            string id = New(Pieces.Par("note", "n") + "," + Pieces.Par("code", "C1")).Trim('"');
            Assert.Equal("C1", Site.Sql("SELECT code FROM t5_new WHERE Id=" + id));
            Assert.Equal($"记录{id}(t5)", Site.Sql("SELECT Info FROM oplog WHERE UserId='9' AND ActForm='4' AND ActType=1 ORDER BY Id DESC LIMIT 1"));
            Assert.Equal("\"已存在该数据项: Code(C1)\"", New(Pieces.Par("note", "n") + "," + Pieces.Par("code", "C1")));
            // ExecAfter 1 (A.EJ.af) reads field 12 of the eleventh parameter from the end as a byte.
            string pars = Pieces.Par("note", "0|1|2|3|4|5|6|7|8|9|10|11|F12") + "," + Pieces.Par("code", "C2") + string.Concat(System.Linq.Enumerable.Repeat("," + Pieces.Par("x", ""), 9));
            Assert.Matches("^\"\\d+\"$", New(pars.Replace("F12", "12"), ",\"ExecPar\":2,\"ExecAfter\":1"));
            Assert.StartsWith("500 ", New(pars.Replace("C2", "C3"), ",\"ExecPar\":2,\"ExecAfter\":1"));
        }

        [Fact]
        public void UpdateRecordUpdatesAndRefusesAnotherRowsValue()
        {
            Pieces.Table("t5_upd", "code VARCHAR(20), name VARCHAR(50)");
            Site.Sql("INSERT INTO t5_upd (code, name) VALUES ('A1', 'Alice'), ('B2', 'Bob')");
            string Update(string pars) => Pieces.Api("UpdateRecord3",
                $"{{\"TableName\":\"t5_upd\",\"Id\":2,\"Pars\":[{pars}],\"ExecPar\":-1,\"UniqIndex\":100,\"UniqCond\":\"1\",\"UserId\":9,\"ActInfo\":\"t5\"}}");
            Assert.Equal("\"1\"", Update(Pieces.Par("code", "B2") + "," + Pieces.Par("name", "Bobby")));
            Assert.Equal("Bobby", Site.Sql("SELECT name FROM t5_upd WHERE Id=2"));
            Assert.Equal("\"已存在该数据项: Code(A1)\"", Update(Pieces.Par("code", "A1") + "," + Pieces.Par("name", "Al")));
        }
    }
}
