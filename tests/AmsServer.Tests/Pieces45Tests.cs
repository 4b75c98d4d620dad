using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace AmsServer.Tests
{
    public class Pieces45Tests
    {
        static string Put(string action, string sql, string more = "") => Pieces.Api(action, $"{{\"Sql\":\"{Site.B64(sql)}\"{more}}}", HttpMethod.Put);

        static void Docs(string name)
        {
            Pieces.Table(name, "TranNo INT UNSIGNED, User VARCHAR(50), StationId INT UNSIGNED, name VARCHAR(50), qty INT");
            Site.Sql($"INSERT INTO {name} (TranNo, StationId, name) VALUES (5, 1, 'a'), (6, 1, 'b')");
        }

        [Fact]
        public void UpdateFieldSetsOneFieldOfTheRow()
        {
            Docs("t6_uf");
            Assert.Equal("", Pieces.Api("UpdateFieldAsync", "{\"TableName\":\"t6_uf\",\"Id\":2,\"Par\":" + Pieces.Par("qty", 7, 1) + "}"));
            Assert.Equal("0,7", Site.Sql("SELECT GROUP_CONCAT(IFNULL(qty, 0) ORDER BY Id) FROM t6_uf"));
        }

        [Fact]
        public void UpdateFieldsSetsEachField()
        {
            Docs("t6_ufs");
            Assert.Equal("", Pieces.Api("UpdateFieldsAsync", $"{{\"TableName\":\"t6_ufs\",\"Id\":1,\"Pars\":[{Pieces.Par("qty", 8, 1)},{Pieces.Par("name", "x")}]}}"));
            Assert.Equal("8x", Site.Sql("SELECT CONCAT(qty, name) FROM t6_ufs WHERE Id=1"));
        }

        [Fact]
        public void DeleteRecordChecksTheTranTablesRunsTheHookAndLogs()
        {
            Docs("t6_del");
            Pieces.Table("t6_line", "docId INT");
            Site.Sql("INSERT INTO t6_line (docId) VALUES (1)");
            string Delete(int id, string more = "") => Pieces.Api("DeleteRecordAsync",
                $"{{\"TableName\":\"t6_del\",\"Id\":{id},\"TranTables\":\"t6_line\",\"TranCond\":\"docId=@id\",\"UserId\":\"6\",\"ActInfo\":\"t6\"{more}}}", HttpMethod.Delete);
            Assert.Equal("\"\\\"t6_line record exists\\\"\"", Delete(1));
            Assert.StartsWith("500 Index", Delete(2, ",\"BeforeDelete\":1"));
            Assert.Equal("\"1\"", Delete(2));
            Assert.Equal(1L, Site.Sql("SELECT COUNT(*) FROM t6_del"));
            Assert.Equal("Id=2 t6", Site.Sql("SELECT Info FROM oplog WHERE UserId='6' AND ActType=3 ORDER BY Id DESC LIMIT 1"));
        }

        [Fact]
        public void ApplyTranIdInsertsAFreeNumberAndRefusesATakenOne()
        {
            Docs("t6_tid");
            string Apply(int no) => Pieces.Api("ApplyTranIdAsync", $"{{\"TranTable\":\"t6_tid\",\"TranType\":61,\"TranField\":\"TranNo\",\"TranNo\":{no},\"StationField\":\"StationId\",\"StationId\":1,\"User\":\"u\"}}");
            Assert.Equal("\"3\"", Apply(9));
            Assert.Equal("9u", Site.Sql("SELECT CONCAT(TranNo, User) FROM t6_tid WHERE Id=3"));
            Assert.Equal("400 {\"Message\":\"TranNo 5 already exist, rebuild needed?\"}", Apply(5));
        }

        [Fact]
        public void ApplyTranNoGivesTheNextFreeNumberPerTypeAndStation()
        {
            Docs("t6_tno");
            Site.Sql("DELETE FROM TranIdMan WHERE TranType IN (62, 63)");
            string Apply(int type) => Pieces.Api("ApplyTranNoAsync", $"{{\"TranTable\":\"t6_tno\",\"TranType\":{type},\"StationField\":\"StationId\",\"StationId\":1,\"User\":\"u\"}}");
            Assert.Equal("\"1\"", Apply(62));
            Assert.Equal("\"1\"", Apply(62));
            Site.Sql("INSERT INTO t6_tno (TranNo, StationId) VALUES (1, 1)");
            Assert.Equal("\"2\"", Apply(62));
            Assert.Equal("\"1\"", Apply(63));
            Assert.Equal("2", Site.Sql("SELECT TranNo FROM TranIdMan WHERE TranType=62 AND StationId=1").ToString());
        }

        [Fact]
        public void TranNoExistAnswersOkForATakenNumber()
        {
            Docs("t6_tex");
            string Exist(int no) => Pieces.Api("TranNoExistAsync", $"{{\"TranTable\":\"t6_tex\",\"TranField\":\"TranNo\",\"TranNo\":{no},\"StationField\":\"StationId\",\"StationId\":1}}");
            Assert.Equal("\"OK\"", Exist(6));
            Assert.Equal("", Exist(7));
        }

        [Fact]
        public void PostAnswersTheFirstTranTableThatHoldsTheRow()
        {
            Pieces.Table("t6_pa", "docId INT");
            Pieces.Table("t6_pb", "docId INT");
            Site.Sql("INSERT INTO t6_pb (docId) VALUES (4)");
            string Post(int id) => Pieces.Api("Post", $"{{\"Field\":\"docId\",\"TranTables\":\"t6_pa|t6_pb|t6_pa:Id\",\"Cond\":\"@Id\",\"Id\":{id}}}");
            Assert.Equal("\"\\\"t6_pb\\\"\"", Post(4));
            Assert.Equal("null", Post(3));
            Site.Sql("INSERT INTO t6_pa (docId) VALUES (9)");
            Assert.Equal("\"\\\"t6_pa\\\"\"", Post(1));
        }

        [Fact]
        public void PutAnswersEveryRow()
        {
            Docs("t6_put");
            Assert.Equal("[[\"2\",\"b\"]]", Put("Put", "select Id, name from t6_put where Id>=@a", ",\"Pars\":[" + Pieces.Par("@a", 2, 1) + "]"));
        }

        [Fact]
        public void Put2AnswersTheFirstColumn()
        {
            Docs("t6_put2");
            Assert.Equal("\"[\\\"a\\\",\\\"b\\\"]\"", Put("Put2", "select name, Id from t6_put2"));
        }

        [Fact]
        public void PutProgressAnswersRowsAndSetsTheProgressEvery100()
        {
            string sql = "with recursive s(n) as (select 1 union all select n+1 from s where n<@last) select n, sleep(0.01), repeat('x', 500) from s";
            var put = Task.Run(() => Site.Send(HttpMethod.Put, "PUTPROGRESS", $"{{\"Sql\":\"{sql}\",\"Pars\":[\"@last\",\"250\"],\"ProgressId\":65}}"));
            string seen = "";
            while (!put.IsCompleted && !seen.Contains("00%"))
                seen = Pieces.Api("DonwloadMonitor", "\"65\"");
            Assert.Matches("^\"(1|2)00%0\"$", seen);
            Assert.StartsWith("[[\"1\",\"0\",\"xxx", put.Result);
            Assert.Contains("[\"250\",\"0\",", put.Result);
            Assert.Equal("\"0%\"", Pieces.Api("DonwloadMonitor", "\"65\""));
        }

        [Fact]
        public void PutArray2dAnswersTheRowsOfEachQuery()
        {
            Docs("t6_a2");
            Assert.Equal("\"[[[\\\"1\\\"]],[[\\\"1\\\",\\\"a\\\"],[\\\"2\\\",\\\"b\\\"]]]\"", Put("PutArray2d", "select ^NOW^ > 0|select Id, name from t6_a2"));
        }

        [Fact]
        public void PutArray1dAnswersTheFirstRowOrNone()
        {
            Docs("t6_a1");
            Assert.Equal("\"[\\\"1\\\",\\\"a\\\"]\"", Put("PutArray1d", "select Id, name from t6_a1"));
            Assert.Equal("\"[]\"", Put("PutArray1d", "select Id from t6_a1 where 0"));
        }

        [Fact]
        public void PutScalarAnswersTheFirstValueOrNull()
        {
            Docs("t6_sc");
            Assert.Equal("\"\\\"b\\\"\"", Put("PutScalar", "select name from t6_sc where Id=2"));
            Assert.Equal("null", Put("PutScalar", "select name from t6_sc where 0"));
        }

        [Fact]
        public void PutIdFromFieldAnswersTheIdOrZero()
        {
            Docs("t6_idf");
            string Id(string value) => Site.Send(HttpMethod.Put, "PUTIDFROMFIELD", $"{{\"TableName\":\"t6_idf\",\"Field\":\"name\",\"Value\":\"{value}\"}}");
            Assert.Equal("2", Id("b"));
            Assert.Equal("0", Id("z"));
        }
    }
}
