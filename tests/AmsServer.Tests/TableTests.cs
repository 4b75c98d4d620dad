using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Xunit;

namespace AmsServer.Tests
{
    /// <summary>The routes of TableController.cs. Text results show rows split by "/" (RS) and fields by "," (US).</summary>
    public partial class TableTests
    {
        /// <summary>
        /// Today has the same yyyyMMdd form as DATE_FORMAT '%Y%m%d' in Date().
        /// </summary>
        static readonly string Today = DateTime.Now.ToString("yyyyMMdd");

        static TableTests()
        {
            Site.Sql("SELECT 1");
            Site.Sql("CREATE TABLE IF NOT EXISTS test_items (id INT PRIMARY KEY, wcode VARCHAR(20), wdesc VARCHAR(50), pw VARCHAR(64))");
            Site.Sql("CREATE TABLE IF NOT EXISTS test_users (id INT PRIMARY KEY, ucode VARCHAR(20), ualt VARCHAR(20), upass VARCHAR(64), uexp INT, rol VARCHAR(20))");
            Site.Sql("CREATE TABLE IF NOT EXISTS __catalog__ (wcode VARCHAR(20))");
            // The appregistry is cleared so no value Set in an earlier run carries over.
            Site.Sql("DELETE FROM appregistry; DELETE FROM test_items; DELETE FROM __catalog__; DELETE FROM test_users");
            Site.Sql("INSERT INTO test_items VALUES (1, 'A1', 'apple', MD5('pw')), (2, 'A2', 'avocado', ''), (3, 'B1', 'banana', '')");
            Site.Sql("INSERT INTO __catalog__ VALUES ('ABC'), ('ABD'), ('XYZ')");
            // User 3 expires today and user 20001 on 11111111.
            Site.Sql("INSERT INTO test_users VALUES (3, '3', 'x3', MD5('pw3'), @d, 'clerk'), (20001, '20001', '', MD5('pw'), 11111111, 'admin')", ("d", Today));
        }

        static void Set(string section, string name, string value) =>
            Site.Sql("REPLACE INTO appregistry VALUES (@s, @n, @v)", ("s", section), ("n", name), ("v", value));

        /// <summary>
        /// Unset removes the name from every section.
        /// </summary>
        static void Unset(string name) => Site.Sql("DELETE FROM appregistry WHERE name = @n", ("n", name));

        /// <summary>The answer with a JSON string unquoted, RS as "/" and US as ",".</summary>
        static string Txt(string answer)
        {
            // A leading status such as "500 " is kept, and only the rest is unquoted, e.g. "500
            // \"x\x1ey\"" gives "500 x/y".
            int cut = Regex.IsMatch(answer, @"^\d{3} ") ? 4 : 0;
            string text = answer.Substring(cut).StartsWith("\"") ? JsonConvert.DeserializeObject<string>(answer.Substring(cut)) : answer.Substring(cut);
            return answer.Substring(0, cut) + Sep(text);
        }

        /// <summary>
        /// A null text passes through as null.
        /// </summary>
        static string Sep(string text) => text?.Replace('\x1e', '/').Replace('\x1f', ',');

        static string Post(string path, object body, bool auth = false) =>
            Txt(Site.Post(path, body as string ?? JsonConvert.SerializeObject(body), auth));

        static string Get(string path, string user = null, string pass = null) =>
            Txt(Site.Send(HttpMethod.Get, path, null, user == null ? null : Site.Basic(user, pass)));

        static object P(string name, int type, string value) => new { Name = name, Type = type, Value = value };

        [Fact]
        public void CompanyNoLogo()
        {
            Assert.Equal("n/a ^ 1.0", Get("companynl"));
            Set("Config", "CompanyNoLogo", "Acme NL");
            Assert.Equal("Acme NL ^ 1.0", Get("companynl"));
        }

        [Fact]
        public void Company()
        {
            // The fourth field is the caller's IP. It depends on the host, so it is read from the
            // answer.
            string ip = Get("company").Split('^')[3].Trim();
            Assert.Equal("??? ^ 1.0/1 ^ ??? ^ " + ip, Get("company"));
            Assert.Equal("??? ^ 1.0/3 ^ ??? ^ " + ip, Get("company", "3", "pw3"));
            Set("Config", "Company", "Acme MND");
            Assert.Equal("Acme MND/8 ^ ??? ^ " + ip, Get("company", "3", "pw3"));

            string snd = "^Acme^upass^test_users^uexp^ucode^ualt^5^";
            Set("Config", "Company", snd);
            Set("Config", "Admin", "root^NO LOGO^9");
            // The password "*" answers the second and first fields of Admin, and its last one at
            // the end.
            Assert.Equal(snd + "/1 ^ NO LOGO ^ root ^ " + ip + " ^ 9", Get("company", "3", "*"));
            Assert.Equal(snd + "/2 ^ Manual authentication failed ^ magwisa iniang manu-mano? " + ip, Get("company", "3", "*auto[login]"));
            long logs = Convert.ToInt64(Site.Sql("SELECT COUNT(*) FROM tbl_log WHERE wsqlfile = 'switchlist.exe'"));
            Assert.Equal(snd + "/1 ^ Exp ok ^ clerk ^ 3 ^ " + ip + " ^ 5", Get("company", "3", "pw3"));
            // A good login writes exactly one tbl_log row for switchlist.exe.
            Assert.Equal(logs + 1, Convert.ToInt64(Site.Sql("SELECT COUNT(*) FROM tbl_log WHERE wsqlfile = 'switchlist.exe'")));
            // User 20001 has the role admin and answers "NO ROLE" with -2 in place of the 5.
            Assert.Equal(snd + "/1 ^ NO ROLE^admin ^ 20001 ^ " + ip + " ^ -2", Get("company", "20001", "pw"));
            Assert.Equal(snd + "/2 ^ invalid login ^ 3' ang password ay mali (o walang laman)", Get("company", "3", "bad"));
            Site.Sql("UPDATE test_users SET uexp = 20200101 WHERE id = 3");
            // A past expiry is shown as yyyy-MM-dd: 20200101 gives "2020-01-01".
            Assert.Equal(snd + "/1 ^ --- Exp: 2020-01-01 --- ^ clerk ^ 3 ^ " + ip + " ^ 5", Get("company", "3", "pw3"));

            Set("Config", "SmartCardMode", "yes");
            Set("Config", "Admin", "root^admin^9");
            Assert.Equal(snd + "/4 ^ invalid smartcard login ^ 3' user is admin", Get("company", "3", "*"));
            // SmartCardMode is removed so the other tests log in without it.
            Unset("SmartCardMode");
        }

        [Fact]
        public void Version() => Assert.Equal("1.0", Get("version"));

        [Fact]
        public void Date() => Assert.Equal(Site.Sql("SELECT DATE_FORMAT(CURDATE(), '%Y%m%d')").ToString(), Get("date"));

        [Fact]
        public void EnableImportData()
        {
            // The setting read here has an empty name.
            Set("Config", "", "no");
            Assert.Equal("no", Get("enableimportdata"));
            Set("Config", "", "with-IMPORT");
            // A value holding "IMPORT" turns the import on.
            Assert.Equal("yes", Get("enableimportdata"));
        }

        [Fact]
        public void Login()
        {
            var login = new { TableName = "test_items", PpField = "pw", Cc = "A1", Pp = "pw" };
            Assert.Equal("{\"RecCount\":1,\"DataStringResult\":\"1\\u001fA1\\u001fapple\\u001f" + Site.Sql("SELECT MD5('pw')") + "\"}",
                Site.Post("login", JsonConvert.SerializeObject(login)));
            Assert.StartsWith("{\"RecCount\":0,", Site.Post("login", JsonConvert.SerializeObject(new { login.TableName, login.PpField, login.Cc, Pp = "no" })));
            // Cond narrows the login further, and the row still matches.
            Assert.StartsWith("{\"RecCount\":1,", Site.Post("login", JsonConvert.SerializeObject(new { login.TableName, login.PpField, login.Cc, login.Pp, Cond = "wdesc = 'apple'" })));
        }

        [Fact]
        public void CredentialsFilterRefusesNoneOrWrongOnes()
        {
            Assert.StartsWith("401", Post("idname", new { }));
            // A known user with the wrong password is refused just like no credentials.
            Assert.StartsWith("401", Site.Send(HttpMethod.Post, "idname", "{}", Site.Basic(Site.User, "wrong")));
            // The routes that run SQL text of the caller's.
            foreach (var route in new[] { "query", "queries", "queryrow", "querycol", "queryscalar", "fldfromid", "fldsfromid", "checkexist", "searchid", "searchcode", "searchnext", "searchlike",
                "api/table/SearchNext3", "api/table/SearchLike3", "api/table/NewRecord3", "api/table/UpdateRecord3", "api/table/Post", "api/table/IdCheckExist", "api/table/NonQuery6", "api/table/SearchId2" })
                Assert.StartsWith("401", Post(route, "{}"));
            foreach (var route in new[] { "PUTPROGRESS", "api/table/Put", "api/table/Put2", "api/table/PutArray2d", "api/table/PutArray1d", "api/table/PutScalar" })
                Assert.StartsWith("401", Site.Send(HttpMethod.Put, route, "{}"));
            Assert.StartsWith("401", Site.Send(HttpMethod.Delete, "api/table/DeleteRecordAsync", "{}"));
            Assert.StartsWith("401", Site.Send(HttpMethod.Get, "api/table/GetCode", "{}"));
        }

        [Fact]
        public void ChangePasswordMakesTheNewPasswordTheOneThatWorks()
        {
            Site.Sql("DELETE FROM mssuser WHERE mssUser = 'pwuser'; INSERT INTO mssuser (mssUser, mssPasswd) VALUES ('pwuser', 'old')");
            string Change(string password, string body) => Site.Send(HttpMethod.Post, "changepassword", body, Site.Basic("pwuser", password));
            Assert.Equal("\"1\"", Change("old", "new"));
            // Once changed, the old password is refused by the credentials filter.
            Assert.StartsWith("401", Change("old", "new"));
            Assert.Equal("\"1\"", Change("new", "new"));
        }

        static string Found(string answer)
        {
            var result = JsonConvert.DeserializeObject<dynamic>(answer);
            // RecCount is followed by the rows, with RS and US shown as "/" and ",".
            return result.RecCount + ":" + Sep((string)result.DataStringResult);
        }

        [Fact]
        public void SearchId()
        {
            // Empty OtherFields gives the four columns; avocado's pw is empty, hence the trailing
            // comma.
            Assert.Equal("1:2,A2,avocado,", Found(Site.Post("searchid", "{\"TableName\":\"test_items\",\"OtherFields\":\"\",\"Cond\":\"\",\"Id\":2}", true)));
            // "wdesc d" adds wdesc as a fifth column.
            Assert.Equal("1:2,A2,avocado,,avocado", Found(Site.Post("searchid", "{\"TableName\":\"test_items\",\"OtherFields\":\"wdesc d\",\"Cond\":\"wcode = 'A2'\",\"Id\":2}", true)));
            // Cond is combined with Id, and B1 is not id 2, so nothing is found.
            Assert.Equal("0:", Found(Site.Post("searchid", "{\"TableName\":\"test_items\",\"OtherFields\":\"\",\"Cond\":\"wcode = 'B1'\",\"Id\":2}", true)));
        }

        [Fact]
        public void SearchCode()
        {
            Assert.Equal("1:3,B1,banana,", Found(Site.Post("searchcode", "{\"TableName\":\"test_items\",\"OtherFields\":\"\",\"Cond\":\"\",\"Code\":\"B1\"}", true)));
            Assert.Equal("0:", Found(Site.Post("searchcode", "{\"TableName\":\"test_items\",\"OtherFields\":\"\",\"Cond\":\"id > 3\",\"Code\":\"B1\"}", true)));
        }

        [Fact]
        public void SearchNext()
        {
            // ">=" A2 gives A2 and B1 in code order.
            Assert.Equal("2:2,A2,avocado,/3,B1,banana,", Found(Site.Post("searchnext", "{\"TableName\":\"test_items\",\"OtherFields\":\"\",\"Cond\":\"\",\"Code\":\"A2\",\"Operator\":\">=\"}", true)));
            Assert.Equal("1:2,A2,avocado,", Found(Site.Post("searchnext", "{\"TableName\":\"test_items\",\"OtherFields\":\"\",\"Cond\":\"id < 3\",\"Code\":\"A2\",\"Operator\":\">=\"}", true)));
        }

        [Fact]
        public void SearchLike()
        {
            Assert.Equal("2:1,A1,apple," + Site.Sql("SELECT MD5('pw')") + "/2,A2,avocado,",
                Found(Site.Post("searchlike", "{\"TableName\":\"test_items\",\"OtherFields\":\"\",\"Cond\":\"\",\"Code\":\"A%\",\"Operator\":\" like \"}", true)));
            // Cond "id > 1" drops A1 from the A% matches.
            Assert.Equal("1:2,A2,avocado,", Found(Site.Post("searchlike", "{\"TableName\":\"test_items\",\"OtherFields\":\"\",\"Cond\":\"id > 1\",\"Code\":\"A%\",\"Operator\":\" like \"}", true)));
            // The catalog matches the codes that are the code's first three letters.
            Assert.Equal("0:", Found(Site.Post("searchlike", "{\"TableName\":\"__catalog__\",\"OtherFields\":\"\",\"Cond\":\"\",\"Code\":\"ABD7\",\"Operator\":\" <= \"}", true)));
            Assert.Equal("1:ABD", Found(Site.Post("searchlike", "{\"TableName\":\"__catalog__\",\"OtherFields\":\"\",\"Cond\":\"\",\"Code\":\"ABD\",\"Operator\":\" <= \"}", true)));
        }
    }
}
