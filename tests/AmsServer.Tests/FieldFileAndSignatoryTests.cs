using System;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace AmsServer.Tests
{
    /// <summary>The fields, files, marks, signatories and codes of TableController.IdsAndUpload.cs, TableController.FilesMarksAndSignatories.cs and TableController.SignatoriesAndCode.cs.</summary>
    public class FieldFileAndSignatoryTests
    {
        /// <summary>
        /// A 3 by 2 PNG, as the GetFile test expects; the tests compare stored files against this
        /// base64 text.
        /// </summary>
        const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAIAAAASFvFNAAAAEElEQVR4nGP4z8AAQQxwFgBB0gX7h/C5SAAAAABJRU5ErkJggg==";
        /// <summary>
        /// A JSON body without its braces; callers append the image id and close it.
        /// </summary>
        const string Image = "\"SaveFolder\":\"t7\",\"Database\":\"AMS\",\"ImageTable\":\"test_img\",\"FileName\":\"a.png\",\"ImageId\":";

        static void Items()
        {
            // The tests take Apple to be Id 1, so test_item must start empty.
            Site.Table("test_item", "Code VARCHAR(20), Name VARCHAR(50)");
            Site.Sql("INSERT INTO test_item (Code, Name) VALUES ('A0007', 'Apple')");
        }

        /// <summary>Uploads the PNG through UploadFile6 (proc 0, HandlerTables.UploadFuncs's image taker) under log row logCode.</summary>
        static string Upload(object logCode)
        {
            // IF NOT EXISTS keeps rows from earlier runs, so callers read the new id from the log
            // row and never assume one.
            Site.Sql("CREATE TABLE IF NOT EXISTS test_img (Id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY, FileName VARCHAR(100))");
            return Site.PostForm("api/table/UploadFile6", Convert.FromBase64String(Png), "a.png", false,
                ("LogCode", logCode.ToString()), ("ProcCode", "0"), ("ImageTable", "test_img"), ("SaveFolder", "t7"), ("Database", "AMS"), ("FileName", "a.png"));
        }

        static object NewLog(string info) => Site.Sql("INSERT INTO oplog (Info) VALUES (@i); SELECT LAST_INSERT_ID()", ("i", info));

        static string Uploaded()
        {
            var log = NewLog("t7");
            Upload(log);
            // The upload writes the new image id into the log row's Result.
            return Site.Sql("SELECT Result FROM oplog WHERE Id=@i", ("i", log)).ToString();
        }

        [Fact]
        public void FieldFromIdAnswersTheFieldOrEmpty()
        {
            Items();
            Assert.Equal("\"Apple\"", Site.Api("FieldFromId6", "{\"TableName\":\"test_item\",\"Field\":\"Name\",\"Id\":1}"));
            // A missing id answers an empty JSON string, not null.
            Assert.Equal("\"\"", Site.Api("FieldFromId6", "{\"TableName\":\"test_item\",\"Field\":\"Name\",\"Id\":9}"));
        }

        [Fact]
        public void FieldsFromIdAnswersTheFieldsOrNone()
        {
            Items();
            Assert.Equal("[\"A0007\",\"Apple\"]", Site.Api("FieldsFromId6", "{\"TableName\":\"test_item\",\"Fields\":\"Code,Name\",\"Id\":1}"));
            // A missing id answers an empty array.
            Assert.Equal("[]", Site.Api("FieldsFromId6", "{\"TableName\":\"test_item\",\"Fields\":\"Code,Name\",\"Id\":9}"));
        }

        [Fact]
        public void IdCheckExistAnswersOneOrZero()
        {
            Items();
            Assert.Equal("1", Site.Api("IdCheckExist", "{\"Table\":\"test_item\",\"Cond\":\"Name='Apple'\"}"));
            Assert.Equal("0", Site.Api("IdCheckExist", "{\"Table\":\"test_item\",\"Cond\":\"Name='Pear'\"}"));
        }

        [Fact]
        public void IdFromNameAnswersTheIdOrANewRowsWithOrWithoutCode()
        {
            Items();
            string Id(string name, bool autoCode = false) => Site.Api("IdFromName", $"{{\"TableName\":\"test_item\",\"Name\":\"{name}\",\"AutoCode\":{autoCode.ToString().ToLower()}}}");
            Assert.Equal("\"1\"", Id("Apple"));
            Assert.Equal("\"2\"", Id("avocado", true));
            Assert.Equal("\"3\"", Id("Banana"));
            // Id 2, made with AutoCode, gets the code after A0007. Id 3, made without it, has an
            // empty or NULL code.
            Assert.Equal("A0008,", Site.Sql("SELECT CONCAT(Code, ',', IFNULL((SELECT Code FROM test_item WHERE Id=3), '')) FROM test_item WHERE Id=2"));
        }

        [Fact]
        public void NonQueryFillsRunsEachStatementLogsAndRunsExecAfter()
        {
            Site.Sql("DROP TABLE IF EXISTS test_nq");
            Assert.Equal("\"[0,0]\"", Site.Api("NonQuery6", "{\"Sql\":\"create table test_nq (Id int auto_increment primary key, d datetime, v text) (TType)\"}"));
            // Eleven parameters, @p0 to @p10, with a value only in @p0.
            string pars = string.Join(",", Enumerable.Range(0, 11).Select(i => Site.Par("@p" + i, i == 0 ? "0|1|2|3|4|5|6|7|8|9|10|11|12" : "")));
            Assert.Equal("\"[2,1]\"", Site.Api("NonQuery6", "{\"Sql\":\"insert into test_nq (d, v) values (^NOW^, @p0);insert into test_nq (d, v) values (^NOW^, @p0)\"," +
                $"\"Multiple\":1,\"ExecAfter\":1,\"Pars\":[{pars}],\"UserId\":71,\"UserType\":1,\"ActForm\":\"F7\",\"ActInfo\":\" t7\"}}"));
            // ^NOW^ becomes the server time, so both rows fall within the last minute.
            Assert.Equal(2L, Site.Sql("SELECT COUNT(*) FROM test_nq WHERE d > NOW() - INTERVAL 1 MINUTE AND v LIKE '0|%'"));
            // The log row's Info ends with ActInfo " t7".
            Assert.Equal("보고번호 2 t7", Site.Sql("SELECT Info FROM oplog WHERE UserId='71' AND ActForm='F7' ORDER BY Id DESC LIMIT 1"));
        }

        [Fact]
        public void UploadFileStoresTheFileAndWritesItsResultInTheLogRow()
        {
            var log = NewLog("t7");
            // A successful upload answers null; its result goes to the log row.
            Assert.Equal("null", Upload(log));
            var id = Site.Sql("SELECT Result FROM oplog WHERE Id=@i", ("i", log)).ToString();
            Assert.Equal("a.png", Site.Sql("SELECT FileName FROM test_img WHERE Id=" + id));
        }

        [Fact]
        public void UploadFilePreAnswersTheLogRowsInfo()
        {
            var log = NewLog("t7 pre");
            // The body is the bare log id, and the row's Info comes back encoded twice. Id 0
            // answers an empty string.
            Assert.Equal("\"\\\"t7 pre\\\"\"", Site.Api("UploadFilePre", log.ToString()));
            Assert.Equal("\"\\\"\\\"\"", Site.Api("UploadFilePre", "0"));
        }

        [Fact]
        public void RetrieveFileWithFolderDatabaseIdAndTableAnswersTheFile()
        {
            string id = Uploaded();
            // _1 to _5 carry folder, database, "-", id and table. The body names b.png, unlike the
            // stored a.png, and the stored bytes still come back.
            Assert.Equal(Png, Convert.ToBase64String(Site.Http.PostAsync($"api/table/RetrieveFile?_1=t7&_2=AMS&_3=-&_4={id}&_5=test_img",
                new StringContent("{\"FileName\":\"b.png\"}")).Result.Content.ReadAsByteArrayAsync().Result));
            // Id 0 finds no file and answers 404.
            Assert.StartsWith("404", Site.Post("api/table/RetrieveFile?_1=t7&_2=AMS&_3=-&_4=0&_5=test_img", "{\"FileName\":\"b.png\"}"));
        }

        [Fact]
        public void RetrieveFileAnswersThePathOfTheStoredFile()
        {
            string id = Uploaded();
            // The file is stored under its id with the uploaded file's extension.
            Assert.EndsWith($"/App_Data/Files/t7/AMS/test_img/{id}.png\\\"\"", Site.Api("RetrieveFile", $"{{{Image}{id}}}"));
            Assert.Equal("\"\\\"\\\"\"", Site.Api("RetrieveFile", $"{{{Image}0}}"));
        }

        [Fact]
        public void GetFileAnswersWidthHeightAndBase64()
        {
            string id = Uploaded();
            Assert.Equal($"[\"3\",\"2\",\"{Png}\"]", Site.Api("GetFile", $"{{{Image}{id}}}", HttpMethod.Get));
            // Id 0 answers null.
            Assert.Equal("null", Site.Api("GetFile", $"{{{Image}0}}", HttpMethod.Get));
        }

        static void Accounts()
        {
            Site.Table("test_acct", "ParentAcct INT, mark INT, tm INT, usr VARCHAR(20)");
            // Ids 1 to 4 have parents 0, 1, 1 and 2, so parent 1 has two children.
            Site.Sql("INSERT INTO test_acct (ParentAcct) VALUES (0), (1), (1), (2)");
        }

        [Fact]
        public void MarkValueSetsTheValueAndUserOfEachId()
        {
            Accounts();
            Assert.Equal("null", Site.Api("MarkValue7", "{\"TableName\":\"test_acct\",\"Field\":\"mark\",\"Value\":4,\"UserField\":\"usr\",\"User\":\"bob\",\"IdArr\":[1,3]}"));
            // Ids not in IdArr keep a NULL mark.
            Assert.Equal("1:4bob,3:4bob", Site.Sql("SELECT GROUP_CONCAT(Id, ':', mark, usr ORDER BY Id) FROM test_acct WHERE mark IS NOT NULL"));
        }

        [Fact]
        public void MarkTimesSetsTheTimeOfCheckedItemsAndZeroOfOthers()
        {
            Accounts();
            Assert.Equal("\"\\\"2 Rows Updated\\\"\"", Site.Api("MarkTimes",
                "{\"TableName\":\"test_acct\",\"Field\":\"tm\",\"UserField\":\"usr\",\"User\":\"ann\",\"Items\":[{\"Id\":2,\"Checked\":1},{\"Id\":4,\"Checked\":0}]}"));
            // Checked items get NOW() as seconds since 1970-01-01, within 5 s; unchecked items get
            // 0. Both take the user.
            Assert.Equal("2ann,4ann", Site.Sql("SELECT GROUP_CONCAT(Id, usr ORDER BY Id) FROM test_acct WHERE (Id=2 AND ABS(tm - TIMESTAMPDIFF(SECOND, '1970-01-01', NOW())) < 5) OR (Id=4 AND tm=0)"));
        }

        [Fact]
        public void CountSubAcctsCountsTheChildrenOfAParent()
        {
            Accounts();
            Assert.Equal("\"2\"", Site.Api("CountSubAccts7", "{\"TableName\":\"test_acct\",\"Parent\":1}"));
            // Parent 0 counts none, although row 1 has ParentAcct 0.
            Assert.Equal("\"0\"", Site.Api("CountSubAccts7", "{\"TableName\":\"test_acct\",\"Parent\":0}"));
        }

        /// <summary>
        /// Each row holds an empty first entry, Name1, Name2, Position and ReviewOrAudit. No comes
        /// from the row order, 0 and 1.
        /// </summary>
        static void Save(int user) => Assert.Equal("null", Site.Api("SaveSignatories7",
            $"{{\"UserId\":\"{user}\",\"UserType\":\"1\",\"ActForm\":\"2\",\"Data\":[[\"\",\"Ann\",\"Lee\",\"Clerk\",\"0\"],[\"\",\"Bob\",\"\",\"Manager\",\"1\"]]}}"));

        [Fact]
        public void SaveSignatoriesReplacesTheFormsSignatories()
        {
            Site.Sql("INSERT IGNORE INTO signatories (UserId, UserType, ActForm, No) VALUES (72, 1, 2, 5)");
            // The row with No 5 is gone after the save, so a save replaces the list and does not
            // merge with it.
            Save(72);
            Assert.Equal("0AnnLeeClerk0,1BobManager1", Site.Sql("SELECT GROUP_CONCAT(No, Name1, Name2, Position, ReviewOrAudit ORDER BY No) FROM signatories WHERE UserId=72"));
            // A row short of its entries fails the save and leaves the saved list as it was.
            Assert.StartsWith("500 ", Site.Api("SaveSignatories7", "{\"UserId\":\"72\",\"UserType\":\"1\",\"ActForm\":\"2\",\"Data\":[[\"\",\"Cy\"]]}"));
            Assert.Equal("0AnnLeeClerk0,1BobManager1", Site.Sql("SELECT GROUP_CONCAT(No, Name1, Name2, Position, ReviewOrAudit ORDER BY No) FROM signatories WHERE UserId=72"));
        }

        [Fact]
        public void GetSignatoriesAnswersTheFormsSignatories()
        {
            Save(73);
            // ReviewOrAudit is not part of this answer.
            Assert.Equal("\"[{\\\"No\\\":0,\\\"Name1\\\":\\\"Ann\\\",\\\"Name2\\\":\\\"Lee\\\",\\\"Position\\\":\\\"Clerk\\\"},{\\\"No\\\":1,\\\"Name1\\\":\\\"Bob\\\",\\\"Name2\\\":\\\"\\\",\\\"Position\\\":\\\"Manager\\\"}]\"",
                Site.Api("GetSignatories7", "{\"UserId\":\"73\",\"UserType\":\"1\",\"ActForm\":\"2\"}", HttpMethod.Get));
        }

        [Fact]
        public void GetSignatories8AnswersTheirPrintedLines()
        {
            Save(74);
            // Name joins Name1 and Name2 with a space, and is just "Bob" when Name2 is empty.
            // ReviewOrAudit 0 gives "Reviewed by" and 1 gives "Audited by".
            Assert.Equal("\"[{\\\"No\\\":0,\\\"Name\\\":\\\"Ann Lee\\\",\\\"Position\\\":\\\"Clerk\\\",\\\"Heading\\\":\\\"Reviewed by\\\",\\\"Width\\\":7}," +
                "{\\\"No\\\":1,\\\"Name\\\":\\\"Bob\\\",\\\"Position\\\":\\\"Manager\\\",\\\"Heading\\\":\\\"Audited by\\\",\\\"Width\\\":7}]\"",
                Site.Api("GetSignatories8", "{\"UserId\":74,\"UserType\":1,\"ActForm\":2}", HttpMethod.Get));
        }

        [Fact]
        public void GetCodeAnswersTheFirstFreeCodeOfThePrefix()
        {
            // The codes of a prefix are in its column <prefix>_id.
            Site.Sql("DROP TABLE IF EXISTS codes; CREATE TABLE codes (HE_id VARCHAR(20), HQ_id VARCHAR(20)); INSERT INTO codes (HE_id) VALUES ('HE001'), ('HE002'), ('HE004')");
            // Cond "1" matches every row.
            string Code(string prefix, int digits) => Site.Api("GetCode", $"{{\"TableName\":\"codes\",\"Prefix\":\"{prefix}\",\"Digits\":{digits},\"Cond\":\"1\"}}", HttpMethod.Get);
            // HE001 comes first and HE002 is taken, so the answer is HE003.
            Assert.Equal("\"\\\"HE003\\\"\"", Code("HE", 3));
            // HQ_id is NULL in every row, so HQ starts at 1, padded to four digits.
            Assert.Equal("\"\\\"HQ0001\\\"\"", Code("HQ", 4));
        }
    }
}
