using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace AmsServer.Tests
{
    /// <summary>The field updates, deletes, tran ids and numbers and PUT queries of TableController.FieldsAndTranNumbers.cs and TableController.PutQueries.cs.</summary>
    public class TranAndPutTests
    {
        /// <summary>
        /// The more text is appended raw after the Sql property, so it must start with a comma.
        /// </summary>
        static string Put(string action, string sql, string more = "") => Site.Api(action, $"{{\"Sql\":\"{Site.B64(sql)}\"{more}}}", HttpMethod.Put);

        /// <summary>
        /// Two rows for station 1 with numbers 5 and 6: 'a' gets Id 1 and 'b' gets Id 2, and the
        /// tests below rely on those Ids.
        /// </summary>
        static void Docs(string name)
        {
            Site.Table(name, "TranNo INT UNSIGNED, User VARCHAR(50), StationId INT UNSIGNED, name VARCHAR(50), qty INT");
            Site.Sql($"INSERT INTO {name} (TranNo, StationId, name) VALUES (5, 1, 'a'), (6, 1, 'b')");
        }

        [Fact]
        public void UpdateFieldSetsOneFieldOfTheRow()
        {
            Docs("test_uf");
            Assert.Equal("", Site.Api("UpdateFieldAsync", "{\"TableName\":\"test_uf\",\"Id\":2,\"Par\":" + Site.Par("qty", 7, 1) + "}"));
            // IFNULL turns row 1's untouched null into 0, so "0,7" shows that only row 2 changed.
            Assert.Equal("0,7", Site.Sql("SELECT GROUP_CONCAT(IFNULL(qty, 0) ORDER BY Id) FROM test_uf"));
        }

        [Fact]
        public void UpdateFieldsSetsEachField()
        {
            Docs("test_ufs");
            Assert.Equal("", Site.Api("UpdateFieldsAsync", $"{{\"TableName\":\"test_ufs\",\"Id\":1,\"Pars\":[{Site.Par("qty", 8, 1)},{Site.Par("name", "x")}]}}"));
            Assert.Equal("8x", Site.Sql("SELECT CONCAT(qty, name) FROM test_ufs WHERE Id=1"));
        }

        [Fact]
        public void DeleteRecordChecksTheTranTablesRunsTheHookAndLogs()
        {
            Docs("test_del");
            Site.Table("test_line", "docId INT");
            Site.Sql("INSERT INTO test_line (docId) VALUES (1)");
            string Delete(int id, string more = "") => Site.Api("DeleteRecordAsync",
                $"{{\"TableName\":\"test_del\",\"Id\":{id},\"TranTables\":\"test_line\",\"TranCond\":\"docId=@id\",\"UserId\":\"6\",\"ActInfo\":\"t6\"{more}}}", HttpMethod.Delete);
            // Row 1 is still referenced by a test_line row through TranCond, so the delete is
            // refused with a double-quoted message.
            Assert.Equal("\"\\\"test_line record exists\\\"\"", Delete(1));
            Assert.Equal("\"1\"", Delete(2));
            Assert.Equal(1L, Site.Sql("SELECT COUNT(*) FROM test_del"));
            // The logged Info is the Id followed by ActInfo.
            Assert.Equal("Id=2 t6", Site.Sql("SELECT Info FROM oplog WHERE UserId='6' AND ActType=3 ORDER BY Id DESC LIMIT 1"));
        }

        [Fact]
        public void ApplyTranIdInsertsAFreeNumberAndRefusesATakenOne()
        {
            Docs("test_tid");
            string Apply(int no, string field = "TranNo") => Site.Api("ApplyTranIdAsync", $"{{\"TranTable\":\"test_tid\",\"TranType\":61,\"TranField\":\"{field}\",\"TranNo\":{no},\"StationField\":\"StationId\",\"StationId\":1,\"User\":\"u\"}}");
            // The new row follows the two rows from Docs, so its Id is 3.
            Assert.Equal("\"3\"", Apply(9));
            Assert.Equal("9u", Site.Sql("SELECT CONCAT(TranNo, User) FROM test_tid WHERE Id=3"));
            Assert.Equal("400 {\"Message\":\"TranNo 5 already exist, rebuild needed?\"}", Apply(5));
            // Another number column: the number is checked and written there.
            Site.Sql("ALTER TABLE test_tid ADD DocNo INT");
            // DocNo is empty, so 5 is free in that column even though TranNo holds it.
            Assert.Equal("\"4\"", Apply(5, "DocNo"));
            Assert.Equal("5", Site.Sql("SELECT DocNo FROM test_tid WHERE Id=4").ToString());
            Assert.StartsWith("400 ", Apply(5, "DocNo"));
        }

        [Fact]
        public void ApplyTranNoGivesTheNextFreeNumberPerTypeAndStation()
        {
            Docs("test_tno");
            // Clears counters left by earlier runs so both types start from 1.
            Site.Sql("DELETE FROM TranIdMan WHERE TranType IN (62, 63)");
            string Apply(int type) => Site.Api("ApplyTranNoAsync", $"{{\"TranTable\":\"test_tno\",\"TranType\":{type},\"StationField\":\"StationId\",\"StationId\":1,\"User\":\"u\"}}");
            Assert.Equal("\"1\"", Apply(62));
            // Asking again without storing the number hands out the same one.
            Assert.Equal("\"1\"", Apply(62));
            Site.Sql("INSERT INTO test_tno (TranNo, StationId) VALUES (1, 1)");
            Assert.Equal("\"2\"", Apply(62));
            // Each type keeps its own counter.
            Assert.Equal("\"1\"", Apply(63));
            Assert.Equal("2", Site.Sql("SELECT TranNo FROM TranIdMan WHERE TranType=62 AND StationId=1").ToString());
        }

        [Fact]
        public void TranNoExistAnswersOkForATakenNumber()
        {
            Docs("test_tex");
            string Exist(int no) => Site.Api("TranNoExistAsync", $"{{\"TranTable\":\"test_tex\",\"TranField\":\"TranNo\",\"TranNo\":{no},\"StationField\":\"StationId\",\"StationId\":1}}");
            Assert.Equal("\"OK\"", Exist(6));
            Assert.Equal("", Exist(7));
        }

        [Fact]
        public void PostAnswersTheFirstTranTableThatHoldsTheRow()
        {
            Site.Table("test_pa", "docId INT");
            Site.Table("test_pb", "docId INT");
            Site.Sql("INSERT INTO test_pb (docId) VALUES (4)");
            // Entries are separated by '|'; the test_pa:Id entry matches on Id rather than on
            // Field.
            string Post(int id) => Site.Api("Post", $"{{\"Field\":\"docId\",\"TranTables\":\"test_pa|test_pb|test_pa:Id\",\"Cond\":\"@Id\",\"Id\":{id}}}");
            Assert.Equal("\"\\\"test_pb\\\"\"", Post(4));
            // No table holds 3, so the answer is JSON null.
            Assert.Equal("null", Post(3));
            Site.Sql("INSERT INTO test_pa (docId) VALUES (9)");
            // The first test_pa row has docId 9 and Id 1, so only the test_pa:Id entry can match
            // it.
            Assert.Equal("\"\\\"test_pa\\\"\"", Post(1));
        }

        [Fact]
        public void PutAnswersEveryRow()
        {
            Docs("test_put");
            Assert.Equal("[[\"2\",\"b\"]]", Put("Put", "select Id, name from test_put where Id>=@a", ",\"Pars\":[" + Site.Par("@a", 2, 1) + "]"));
        }

        [Fact]
        public void Put2AnswersTheFirstColumn()
        {
            Docs("test_put2");
            // The column is answered as a JSON array packed inside a JSON string.
            Assert.Equal("\"[\\\"a\\\",\\\"b\\\"]\"", Put("Put2", "select name, Id from test_put2"));
        }

        [Fact]
        public void PutProgressAnswersRowsAndSetsTheProgressEvery100()
        {
            // 250 rows at 0.01 s each take about 2.5 s, which leaves the monitor time to see
            // progress.
            string sql = "with recursive s(n) as (select 1 union all select n+1 from s where n<@last) select n, sleep(0.01), repeat('x', 500) from s";
            var put = Task.Run(() => Site.Send(HttpMethod.Put, "PUTPROGRESS", $"{{\"Sql\":\"{sql}\",\"Pars\":[\"@last\",\"250\"],\"ProgressId\":65}}", Site.Basic()));
            string seen = "";
            // Polls until 100% or 200% shows up, or until the request ends.
            while (!put.IsCompleted && !seen.Contains("00%"))
                seen = Site.Api("DonwloadMonitor", "\"65\"");
            Assert.Matches("^\"(1|2)00%0\"$", seen);
            Assert.StartsWith("[[\"1\",\"0\",\"xxx", put.Result);
            Assert.Contains("[\"250\",\"0\",", put.Result);
            // After the request the monitor reads 0% again.
            Assert.Equal("\"0%\"", Site.Api("DonwloadMonitor", "\"65\""));
        }

        [Fact]
        public void PutArray2dAnswersTheRowsOfEachQuery()
        {
            Docs("test_a2");
            // Queries are separated by '|'; ^NOW^ must expand to a value above zero for the first
            // result to be 1.
            Assert.Equal("\"[[[\\\"1\\\"]],[[\\\"1\\\",\\\"a\\\"],[\\\"2\\\",\\\"b\\\"]]]\"", Put("PutArray2d", "select ^NOW^ > 0|select Id, name from test_a2"));
        }

        [Fact]
        public void PutArray1dAnswersTheFirstRowOrNone()
        {
            Docs("test_a1");
            Assert.Equal("\"[\\\"1\\\",\\\"a\\\"]\"", Put("PutArray1d", "select Id, name from test_a1"));
            Assert.Equal("\"[]\"", Put("PutArray1d", "select Id from test_a1 where 0"));
        }

        [Fact]
        public void PutScalarAnswersTheFirstValueOrNull()
        {
            Docs("test_sc");
            Assert.Equal("\"\\\"b\\\"\"", Put("PutScalar", "select name from test_sc where Id=2"));
            Assert.Equal("null", Put("PutScalar", "select name from test_sc where 0"));
        }

        [Fact]
        public void PutIdFromFieldAnswersTheIdOrZero()
        {
            Docs("test_idf");
            // This call answers a bare number, not a JSON string.
            string Id(string value) => Site.Send(HttpMethod.Put, "PUTIDFROMFIELD", $"{{\"TableName\":\"test_idf\",\"Field\":\"name\",\"Value\":\"{value}\"}}");
            Assert.Equal("2", Id("b"));
            Assert.Equal("0", Id("z"));
        }
    }
}
