using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using MySql.Data.MySqlClient;

// The tests share one site, its settings and its thread pool: they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AmsServer.Tests
{
    /// <summary>The started site (AMS_URL) and its database, shared by every test.</summary>
    public static class Site
    {
        public const string User = "tester", Password = "secret";
        public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("AMS_URL") ?? "http://127.0.0.1:8080/"), Timeout = TimeSpan.FromMinutes(2) };

        static Site()
        {
            Sql("INSERT IGNORE INTO mssuser (mssUser, mssPasswd, mssActive) VALUES (@u, @p, 'Y')", ("u", User), ("p", Password));
        }

        public static string ConnectionString = "Server=127.0.0.1;Database=AMS;Uid=amsuser;Pwd=;SslMode=None";

        /// <summary>Runs a statement and answers the first column of its first row.</summary>
        public static object Sql(string sql, params (string, object)[] pars)
        {
            using (var c = new MySqlConnection(ConnectionString))
            {
                c.Open();
                var cmd = new MySqlCommand(sql, c);
                foreach (var (n, v) in pars)
                    cmd.Parameters.AddWithValue(n, v);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>The Basic credentials of user and password, the test user's by default.</summary>
        public static AuthenticationHeaderValue Basic(string user = User, string password = Password) => new AuthenticationHeaderValue("Basic", B64(user + ":" + password));

        /// <summary>The answer's text, after its status code where that is 400 or more.</summary>
        static string Answer(HttpRequestMessage req)
        {
            var resp = Http.SendAsync(req).Result;
            return ((int)resp.StatusCode >= 400 ? (int)resp.StatusCode + " " : "") + resp.Content.ReadAsStringAsync().Result;
        }

        public static string Send(HttpMethod method, string path, string body = null, AuthenticationHeaderValue auth = null)
        {
            var req = new HttpRequestMessage(method, path);
            if (body != null)
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.Authorization = auth;
            return Answer(req);
        }

        public static string Post(string path, string body = "", bool auth = false) => Send(HttpMethod.Post, path, body, auth ? Basic() : null);

        /// <summary>Posts a multipart form: the fields in their order, then the file.</summary>
        public static string PostForm(string path, byte[] file, string fileName, bool auth, params (string, string)[] fields)
        {
            var form = new MultipartFormDataContent();
            foreach (var (name, value) in fields)
                form.Add(new StringContent(value), name);
            form.Add(new ByteArrayContent(file), "file", fileName);
            var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = form };
            req.Headers.Authorization = auth ? Basic() : null;
            return Answer(req);
        }

        /// <summary>An action of the TableController files that has no route of its own, at /api/table/&lt;action&gt;.</summary>
        public static string Api(string action, string body, HttpMethod method = null) => Send(method ?? HttpMethod.Post, "api/table/" + action, body, Basic());

        /// <summary>A new table (dropped first) with the given columns after an auto id.</summary>
        public static void Table(string name, string columns) =>
            Sql($"DROP TABLE IF EXISTS {name}; CREATE TABLE {name} (Id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY, {columns})");

        public static string Par(string name, object value, int type = 0) => $"{{\"Name\":\"{name}\",\"Type\":{type},\"Value\":\"{value}\"}}";

        public static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
    }
}
