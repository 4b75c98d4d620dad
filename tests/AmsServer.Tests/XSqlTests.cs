using System;
using Xunit;
using static AmsServer.Tests.Site;

namespace AmsServer.Tests
{
    public class XSqlTests
    {
        /// <summary>
        /// Pars and Values are lists joined by a JSON-escaped newline, with each value
        /// base64-encoded.
        /// </summary>
        static string Query(string sql, string pars = "", string values = "", string path = "xquery", bool auth = true) =>
            Post(path, "{\"Sql\":\"" + B64(sql) + "\",\"Pars\":\"" + pars + "\",\"Values\":\"" + values + "\"}", auth);

        /// <summary>
        /// The fields are joined by newlines, and the whole text is base64-encoded once.
        /// </summary>
        static string Command(params object[] fields) => Post("xcommand", B64(string.Join("\n", fields)));

        [Fact]
        public void XDatabaseAnswersTheDatabaseOnlyToValidCredentials()
        {
            Assert.Equal("\"AMS\"", Post("xdatabase", "", auth: true));
            Assert.StartsWith("\"Error: ", Post("xdatabase"));
        }

        [Fact]
        public void XCommandKeepsTheCountersOfTheLockTable()
        {
            // A random counter keeps reruns clear of lock rows left behind by earlier runs.
            int cnt = new Random().Next(1000, 1000000);
            Assert.Equal("\"1\"", Command("N", "tbstaff", cnt, 3, "N", 0));
            Assert.Equal("\"2\"", Command("N", "tbstaff", cnt, 3, "N", 0));
            Assert.Equal("\"2\"", Command("R", "tbstaff", cnt, 3, "R", 0));
            Assert.Equal("\"2\"", Command("U", "tbstaff", cnt, 0, "U", 2));
            // Unlocking leaves a single row for the counter, with prslen at 0.
            Assert.Equal("1", Sql("SELECT COUNT(*) FROM tbstaff_lock WHERE cnt = @c AND prslen = 0", ("c", cnt)).ToString());
            // A read that finds only the first key releases the counter.
            Assert.Equal("\"1\"", Command("R", "tbstaff", cnt, 0, "R", 0));
            Assert.Equal("0", Sql("SELECT COUNT(*) FROM tbstaff_lock WHERE cnt = @c", ("c", cnt)).ToString());
            // An unknown command answers "?".
            Assert.Equal("\"?\"", Command("X", "tbstaff", cnt, 0, "X", 0));
        }

        [Fact]
        public void XQueryAnswersTypedFieldsAndRows()
        {
            string r = Query("SELECT 'abc' v, 12 i, CAST(1.25 AS DECIMAL(6,2)) d, CAST(5 AS SIGNED) b, x'6869' bl, mssId FROM mssuser WHERE mssUser = 'tester'");
            // Each field is its name and a type code, joined by '¦'.
            Assert.Contains("\"Fields\":\"v¦@,i¦3,d¦5,b¦3,bl¦|,mssId¦2\"", r);
            Assert.Contains("\"Widths\":[0,2,8,2,0,10]", r);
            Assert.Contains("\"Decimals\":\"\\u0000\\u0000\\u0002", r);
            Assert.Contains("[\"abc\",\"12\",\"1.25\",\"5\",\"hi\",", r);
            // DOUBLE columns are refused.
            Assert.Equal("\"Error: double, server specs could not interpret this native type\"", Query("SELECT CAST(1 AS DOUBLE) f"));
            Assert.Equal("\"Error: No credentials\"", Query("SELECT 1", auth: false));
        }

        [Fact]
        public void XQueryPassesEveryParameterType()
        {
            string values = string.Join("\\n", B64("hi"), B64("42"), B64("2.5"), B64("xyz"), B64("2024-01-02 03:04:05"), B64("x"));
            // The first character of each parameter name gives its type, using the same codes as
            // the Fields answer.
            string r = Query("SELECT @s s, @n n, @d d, @b b, YEAR(@t) t", "@s\\n3n\\n5d\\n|b\\n=t\\n?q", values);
            Assert.Contains("[[\"hi\",\"42\",\"2.5\",\"xyz\",\"2024\"]]", r);
        }

        [Fact]
        public void XNonQueryAnswersTheLastInsertId()
        {
            // A unique user name keeps the insert from clashing with earlier runs.
            string user = "x" + Guid.NewGuid().ToString("N").Substring(0, 12);
            string r = Query("INSERT INTO mssuser (mssUser) VALUES (@u)", "@u", B64(user), "xnonquery");
            Assert.Equal("\"" + Sql("SELECT mssId FROM mssuser WHERE mssUser = @u", ("u", user)) + "\"", r);
            Assert.Equal("\"Error: No credentials\"", Query("DELETE FROM mssuser WHERE mssUser = @u", "@u", B64(user), "xnonquery", false));
        }
    }
}
