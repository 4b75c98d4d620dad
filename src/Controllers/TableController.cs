/*
 * Serves Web API routes that read and write a relational database through a TConnection: company
 * and login handshakes, lookups by id or code, generic queries and statements sent by the client,
 * transaction numbers, a file upload with progress tracking, signatories and access codes. Most
 * actions follow one path: the JSON body becomes a request object, myConn connects, SQL is built
 * or taken from the body with named param(:x) placeholders, it runs, the connection closes, and Ok
 * wraps a delimited string or token. Most actions send exceptions to ReturnError. The static
 * counts map is shared by every request and lets Query and QueryProgress see whether a query is
 * registered for a connection. Fields in replies are split by " ^ " or by the Ascii RS, US, GS and
 * SOH characters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Filters;
using System.Web.Hosting;
using System.Data;
using TLibs;
using System.Threading.Tasks;
using System.Text;
using System.IO;
using Jil;
using TWebApi;

namespace AmsServer.Controllers {
    public partial class TableController : ApiController {
        /// <summary>
        /// Body of the login POST. BodyToJson fills it and UserService.Login gets it unchanged, so
        /// which fields matter is decided there.
        /// </summary>
        public class RequestLoginData { public string Cc, Pp, TableName, PpField,
              Cond, AppSettings; public int Select; public bool Revalidate; }

        /// <summary>
        /// Body for searchid. SearchId reads TableName, OtherFields, Cond and Id. Id is bound to
        /// parameter p, or inlined as a number when Cond is empty.
        /// </summary>
        public class RequestSearchId {
            public string TableName, OtherFields, Cond; public uint Id; public byte[] Sql; public RequestParam[] Pars;
        }

        /// <summary>
        /// Body for searchcode. Code is always bound to parameter p and compared with the wcode
        /// column.
        /// </summary>
        public class RequestSearchCode { 
            public string TableName, Code, OtherFields, Cond; public byte[] Sql; public RequestParam[] Pars;
        }

        public partial class RequestSearchNext {
            /// <summary>
            /// Body shared by searchnext and searchlike. Operator goes through SqlOperator and is
            /// placed between wcode and the bound Code.
            /// </summary>
            public string TableName, Code, OtherFields, Cond, Operator;
            public byte[] Sql; public RequestParam[] Pars;
        }

        /// <summary>
        /// Each controller instance gets its own connection from Utils.NewConn. Every action opens
        /// and closes it itself, so a method that returns before Close leaves it open for the rest
        /// of that instance.
        /// </summary>
        readonly TConnection myConn = Utils.NewConn();
        /// <summary>
        /// Static, so one map is shared by every request. It is keyed by a connection's Count. A
        /// non-null value (start time plus Ascii.US) marks that an analyzer query was registered
        /// for that count, and Query and QueryProgress read it.
        /// </summary>
        static ConcurrentDictionary<int, string> counts = new ConcurrentDictionary<int, string>();

        /// <summary>
        /// Returns the CompanyNoLogo registry value, or "n/a" when it is empty, followed by " ^ "
        /// and the application version. For example, a registry value of X gives "X ^ " plus the
        /// version.
        /// </summary>
        [HttpGet]
        [Route("companynl")]
        public async Task<IHttpActionResult> CompanyNoLogo() {
            try {
                string result = TAppRegistry.Read("Config", "CompanyNoLogo");
                if (result == "")
                    return Ok("n/a" + " ^ " + TApp.Version);
                else
                    return Ok(result + " ^ " + TApp.Version);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        /// <summary>
        /// Company handshake. The reply is the raw Config/Company registry value, then Ascii.RS,
        /// then a status record whose first field is a code. Code 1 is accepted, 2 is an invalid
        /// login, 3 is missing configuration or a database error, 4 is a smartcard refusal and 8 is
        /// mnd mode. The fields after the code carry role or message, account, host IP and a
        /// number.
        /// </summary>
        [HttpGet]
        [Route("company")]
        public async Task<IHttpActionResult> Company() {
            // With no user name or password, the method returns at once with the placeholder
            // company "???" and status field 1, and never reads the registry.
            string user = Creds.Name, pass = Creds.Pass;
            if (String.IsNullOrEmpty(user) || String.IsNullOrEmpty(pass))
                return Ok("??? ^ " + TApp.Version + Ascii.RS + "1 ^ ??? ^ " + Utils.HostIp());
            // Starts as an invalid login. Each branch below replaces it, except the classic branch
            // when the user lookup finds no account.
            string status = "2"; // invalid login
            string acct = "";
            string result = TAppRegistry.Read("Config", "Company");
            // An empty registry value means the company is not configured, and the reply is status
            // 3.
            if (result == "")
                return Ok("??? ^ " + TApp.Version + Ascii.RS + "3 ^ ??? ^ " + Utils.HostIp());
            else {
                // A value that neither starts nor ends with ^ is returned as is with status 8, and
                // no credential is checked. Only a value wrapped in ^ goes through the four
                // authentication modes below.
                if (!result.StartsWith("^") && !result.EndsWith("^"))                     // mnd mode, no user/pass
                    return Ok(result + Ascii.RS + "8 ^ ??? ^ " + Utils.HostIp());
                else {                                                                     // snd mode, 4 modes authentication
                    // If the trimmed value has fewer than seven ^-separated fields, indexing way
                    // throws, and no try surrounds this part of the method.
                    string[] way = result.Trim('^').Split('^');                            
                    // Example: "^c^pwd^users^exp^uid^alt^3^" gives cc=c, pp=pwd (password column),
                    // tbl=users, pp2=exp (expiry column), pp3=uid and pp4=alt (the two user-id
                    // columns), and way[6]=3.
                    string cc = way[0], pp = way[1], tbl = way[2], pp2 = way[3], pp3 = way[4], pp4 = way[5];
                    // way[6] must be numeric and fit in a short, or Convert.ToInt16 throws.
                    int filter = Convert.ToInt16(way[6]);
                    // The literal password "*" skips the database and builds a status 1 from
                    // Admin[1], Admin[0] and Admin[2].
                    if (pass == "*")                                                       // fast mode, uses global data 
                        status = "1 ^ " + Admin[1] + " ^ " + Admin[0] + " ^ " + Utils.HostIp() + " ^ " + Convert.ToString(Admin[2]);
                    else if (pass == "*auto[login]")                                       // manual mode, vis-a-vis passing thru login page, uses other data
                        status = TApp.IsManual 
                            ? "1 ^ " + Admin[1] + " ^ " + Admin[0] + " ^ " + Utils.HostIp() + " ^ " + Convert.ToString(Admin[2])
                            : "2 ^ " + "Manual authentication failed" + " ^ magwisa iniang manu-mano? " + Utils.HostIp();
                    else {                                                                 // classic mode, manual scanning (uid/pwd)
                        // Classic mode: the account is looked up by user id, then the password
                        // hash is matched against the table.
                        try {
                            myConn.Connect();
                            // FieldsFromId returns RS-separated values, and the first becomes
                            // acct. An empty acct skips the password query and leaves status at
                            // "2".
                            var tmp = Utils.FieldsFromId(myConn, tbl, pp3, user).Split(Ascii.RS);
                            acct = tmp[0]; 
                            if (!string.IsNullOrEmpty(acct)) {
                                // With pp2=exp, pp3=uid, pp4=alt and pp=pwd, this becomes " where
                                // exp is not null and exp != 0 and exp <= param(:now) and
                                // (uid=param(:s1) or alt=param(:s2)) and pwd = param(:s3)". With
                                // an empty pp2 only " where pwd = param(:s3)" remains.
                                string conds = " where " +
                                    (String.IsNullOrEmpty(pp2) ? "" : (pp2 + " is not null and " + pp2 + " != 0 and " +
                                        pp2 + " <= param(:now) and " +
                                        "(" + pp3 + "=param(:s1) or " + pp4 + "=param(:s2)) and ")) +
                                        pp + " = param(:s3)";
                                try {
                                    // The same user value is bound to s1 and s2, so it matches
                                    // either id column. The password is compared as its Utils.Md2
                                    // hash, never as plain text.
                                    DataSet findPassword = Utils.QuerySql(myConn, "select * from " + tbl + conds,
                                        "s1", user, "s2", user, "now", Utils.Date(), "s3", Utils.Md2(pass));

                                    if (findPassword.Tables[0].Rows.Count == 0)
                                        status = "2 ^ invalid login ^ " + user + "' ang password ay mali (o walang laman)";
                                    else {
                                        // Only the first matching row is used, even if several
                                        // rows qualify.
                                        DataRow rpass = findPassword.Tables[0].Rows[0];              // login GOOD
                                        // The rol column must exist in the row, or the indexer
                                        // throws and the status becomes 3.
                                        string expiry = Utils.ExpiresOn(rpass, pp2, pp3, pp4), role = rpass["rol"].DB2s();
                                        // Integer division drops the last four digits of the id.
                                        // For example, id 123456 gives 12, which is then
                                        // subtracted from filter2(filter, role).
                                        int issameday = Convert.ToInt32(rpass["id"]) / 10000;        // is same day? compute on next login
                                        // The two sentinel expiry strings from ExpiresOn turn into
                                        // "NO LOGO^admin" or "NO ROLE^admin". "ok" becomes "Exp ok
                                        // ^ role", and any other text is passed on with " ^ role".
                                        // Account, host IP and the computed number follow.
                                        status = "1 ^ " + (expiry == "--- Exp: 0000-00-00 ---" ? "NO LOGO^admin" :
                                                 (expiry == "--- Exp: 1111-11-11 ---" ? "NO ROLE^admin" :
                                                 (expiry != "ok" ? expiry : "Exp ok") + " ^ " + role)) +
                                                 " ^ " + acct + " ^ " + Utils.HostIp() + " ^ " + Convert.ToString(filter2(filter, role) - issameday);  
                                        Console.WriteLine("login exe");
                                        // The raw request body text is stored as wremarks of the
                                        // log row written just after.
                                        string ab = await Request.Content.ReadAsStringAsync();
                                        // TableReference resolves the physical name of the log
                                        // table, and every value is bound as a parameter.
                                        string changesql = "insert into " + TableReference(myConn, "log") + " set wn= param(:k), wsdate= param(:d)" +
                                            ", wstime= param(:t), wsqlfile= param(:sr), wremarks= param(:ra)";

                                        myConn.ExecNonQuery(myConn.SqlParam(changesql, "k", Utils.WindowId()
                                        , "d", Utils.Date(), "t", Utils.Time2(), "sr", "switchlist.exe", "ra", ab));

                                    }
                                }
                                catch (Exception ex99) { status = "3 ^ " + ex99.Message; }
                            }
                            // Reached only when nothing above threw. On an exception the catch
                            // sets status 3 instead.
                            myConn.Close();
                        }
                        catch (Exception ex) { status = "3 ^ " + ex.Message; }
                    }

                    // Checked for every snd-mode branch, including fast and manual mode, and only
                    // the exact value "yes" turns it on.
                    string mode = TAppRegistry.Read("Config", "SmartCardMode");
                    if (mode == "yes")
                    {
                        // Matches when the status is a success whose second field begins with
                        // "admin", such as a fast-mode status where Admin[1] starts with that
                        // text.
                        if (status.Contains("1 ^ admin"))
                            status = "4 ^ invalid smartcard login ^ " + user + "' user is admin";
                        else
                        {
                            // Writes a row to tbl_log using @-named parameters, unlike the
                            // param(:x) form used elsewhere in this method. acct is still empty in
                            // fast and manual modes.
                            SqlBuilder sqlu = new SqlBuilder();
                            string sql = sqlu.Insert("tbl_log");
                            sql += " cols('wn', 'wsdate', 'wstime', 'wremarks', 'wsqlfile', 'wcompany', 'wproduct')";
                            sql += " values(@wn, @currdate, @currtime, @remarks, @filename, @compnay, @family)";
                            // The caller's User-Agent header is stored as the remarks column.
                            string userAgent = Request.Headers.UserAgent.ToString();
                            myConn.Connect();
                            myConn.ExecNonQuery(myConn.SqlParam(sql, "wn", Utils.WindowId(),
                                    "currdate", Utils.Date(), "currtime", Utils.Time2(),"remarks", userAgent, 
                                    "filename", "logout", "compnay", acct, "family", user));
                            myConn.Close();
                        }
                    }
                    // The full registry value, including its ^-separated fields, is sent back
                    // ahead of the status record.
                    return Ok(result + Ascii.RS + status);
                }
            }
        }

        /// <summary>
        /// Authenticates a user in the database.
        /// </summary>
        [Route("login")]
        [HttpPost]
        public async Task<IHttpActionResult> Login()
        {
            try
            {
                // A new repository and UserService are built for each call. The body is handed to
                // UserService.Login and whatever it returns is sent back unchanged.
                AntiXss.ActionLoginRepository repoLog = new AntiXss.ActionLoginRepository();
                UserService account = new UserService(repoLog.Repository);
                RequestLoginData requestparam = await Request.Content.BodyToJson<RequestLoginData>();
                var result = account.Login(requestparam);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return ReturnError(ex);
            }
        }

        /// <summary>
        /// Selects table.* plus any extra columns from one table by numeric id, with an optional
        /// extra condition. The reply is a Result holding the row count and the serialized DataSet.
        /// </summary>
        [Route("searchid")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> SearchId() {     // expected http call, body of only 1 row only param condition field = ?
            // note: *never* call using http get, because parameters are exposed in the url
            try {
                RequestSearchId requestparam = await Request.Content.BodyToJson<RequestSearchId>();
                myConn.Connect();
                // SqlName and SqlNames process the table and column names. Cond is used as sent.
                string tbl = SqlName(requestparam.TableName),
                   others = SqlNames(requestparam.OtherFields),
                   conds = requestparam.Cond;
                uint id = requestparam.Id;
                SqlBuilder sqlb = new SqlBuilder(); Result result = new Result(); TLog log = NewLogFile();
                // An empty OtherFields gives "tbl.*". Otherwise the extra columns follow after a
                // comma, as in "tbl.*, a, b".
                sqlb.Select(others == "" ? tbl + ".*" : tbl + ".*" + ", " + others)
                    .From(tbl);
                // With Id 42 and an empty Cond the clause is "id = 42". With a Cond the id is
                // bound as :p and the text from AndIfNeeded(Cond) follows.
                if (conds == "")
                    sqlb.Where("id = " + id);
                else
                    sqlb.Where("id = param(:p) " + AndIfNeeded(conds));
                log.Info("searchid raw sql : " + sqlb.ToString());
                // Cond is handed to the builder again after the id clause. The text actually run
                // is whatever the builder holds afterwards, which the executed-sql log line
                // records.
                sqlb.Where(conds);
                log.Info("id = " + id.ToString());
                // p is always supplied, even when the id was inlined and the text has no :p.
                DataSet ds = myConn.QuerySql(myConn.SqlParam(sqlb.ToString(),
                    TConnection.SqlParamParse("p", id)));
                log.Info("searchid executed sql : " + sqlb.ToString());
                // Only the first table of the DataSet is counted. DsToStr then serializes the
                // whole set for the client.
                result.RecCount = ds.Tables[0].Rows.Count;
                result.DataStringResult = myConn.DsToStr(ref ds);
                myConn.Close();
                return Ok(result);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        /// <summary>
        /// This searches the table for a matching value.
        /// The result can return a dataset with one row or none.
        /// </summary>
        [Route("searchcode")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> SearchCode() {     
            // expected http call, body of only 1 row only param condition field = ?
            // note: *never* call using http get, because because parameters are exposed in the url
            try {
                // Same flow as SearchId, but the match is on wcode and Code is always bound as
                // parameter p, with or without Cond.
                RequestSearchCode requestparam = await Request.Content.BodyToJson<RequestSearchCode>();
                myConn.Connect();  
                string tbl = SqlName(requestparam.TableName),
                   code = requestparam.Code, others = SqlNames(requestparam.OtherFields), conds= requestparam.Cond;
                SqlBuilder sqlb = new SqlBuilder(); Result result = new Result(); TLog log = NewLogFile();
                sqlb.Select(others == "" ? tbl + ".*" : tbl + ".*" + ", " + others)
                    .From(tbl);
                // Example: Code "A1" with Cond "x=1" gives "wcode = param(:p) " plus
                // AndIfNeeded("x=1"), with p bound to "A1".
                if (conds == "")
                    sqlb.Where("wcode = param(:p)");
                else
                    sqlb.Where("wcode = param(:p) " + AndIfNeeded(conds));
                log.Info("searchcode raw sql : " + sqlb.ToString());
                sqlb.Where(conds);
                log.Info("code = " + code);
                DataSet ds = myConn.QuerySql(
                    myConn.SqlParam(sqlb.ToString(), TConnection.SqlParamParse("p", code)));
                log.Info("searchcode executed sql : " + sqlb.ToString());
                result.RecCount = ds.Tables[0].Rows.Count;
                result.DataStringResult = myConn.DsToStr(ref ds);
                myConn.Close();
                return Ok(result);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        /// <summary>
        /// Searches the database given a specific code, note that the code must start with that specific code
        /// with <Code>= specific code</Code>.
        /// Mostly used for Master File Screens.
        /// </summary>
        [Route("searchnext")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> SearchNext() {     
            // expected http call, body of only 1 row only param condition field = ?
            // note: *never* call using http get, because because parameters are exposed in the url
            try {
                // Like SearchCode, but the comparison operator comes from the request through
                // SqlOperator, and nothing is logged.
                RequestSearchNext requestparam = await Request.Content.BodyToJson<RequestSearchNext>();
                myConn.Connect();  
                string tbl = SqlName(requestparam.TableName),
                   code = requestparam.Code, others = SqlNames(requestparam.OtherFields),
                   conds = requestparam.Cond, oper = SqlOperator(requestparam.Operator);
                SqlBuilder sqlb = new SqlBuilder(); Result result = new Result();
                sqlb.Select(others == "" ? tbl + ".*" : tbl + ".*" + ", " + others)
                    .From(tbl);
                // Example: Operator ">" and Code "M05" give "wcode > param(:p)", which returns the
                // codes after M05.
                if (conds == "")
                    sqlb.Where("wcode " + oper + " param(:p)");
                else
                    sqlb.Where("wcode " + oper + " param(:p) "
                         + AndIfNeeded(conds));
                sqlb.Where(conds);
                DataSet ds = myConn.QuerySql(
                    myConn.SqlParam(sqlb.ToString(), TConnection.SqlParamParse("p", code)));
                result.RecCount = ds.Tables[0].Rows.Count;
                result.DataStringResult = myConn.DsToStr(ref ds);
                myConn.Close();
                return Ok(result);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        /// <summary>
        /// Like SearchNext, but the FROM table goes through TableReference. The catalog table with
        /// a " &lt;= " operator uses a prefix-match clause instead.
        /// </summary>
        [Route("searchlike")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> SearchLike() { 
            try {
                RequestSearchNext requestparam = await Request.Content.BodyToJson<RequestSearchNext>();
                myConn.Connect();  
                string catalog = "__catalog__",
                    tbl = SqlName(requestparam.TableName),
                   code = requestparam.Code, others = SqlNames(requestparam.OtherFields),
                   conds = requestparam.Cond, oper = SqlOperator(requestparam.Operator);
                SqlBuilder sqlb = new SqlBuilder(); Result result = new Result();
                // The table name is resolved through TableReference before it is used in SELECT
                // and FROM.
                string tblRef = TableReference(myConn, tbl); // note: avoid using old dbref table
                sqlb.Select(others == "" ? tblRef + ".*" : tblRef + ".*" + ", " + others)
                    .From(tblRef);
                // The branch runs only when SqlOperator returns exactly " <= " with the spaces and
                // the sanitized table name equals "__catalog__". It keeps rows whose wcode, read
                // as a LIKE pattern, matches Code and equals Code's first three characters. Cond
                // is left out of this clause.
                if (oper == " <= " && catalog == tbl)
                    sqlb.Where("param(:p) like wcode and left(param(:p), 3) = wcode");
                else if (conds == "")
                    sqlb.Where("wcode " + oper + " param(:p)");
                else
                    sqlb.Where("wcode " + oper + " param(:p) " + AndIfNeeded(conds));
                // Cond is still passed to the builder here, even on the catalog branch.
                sqlb.Where(conds);
                DataSet ds = myConn.QuerySql(
                    myConn.SqlParam(sqlb.ToString(), TConnection.SqlParamParse("p", code)));
                result.RecCount = ds.Tables[0].Rows.Count;
                result.DataStringResult = myConn.DsToStr(ref ds);
                myConn.Close();
                return Ok(result);

            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        /// <summary>
        /// Updates the password of a specific user in our database.
        /// </summary>
        /// <returns></returns>
        [Route("changepassword")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> ChangePassword()
        {
            try
            {
                // Same repository and service pattern as Login. ChangePassword takes no arguments
                // here, so it gets its input elsewhere.
                AntiXss.ActionLoginRepository repoLog = new AntiXss.ActionLoginRepository();
                UserService account = new UserService(repoLog.Repository);
                var result = account.ChangePassword();
                return Ok(result);
            }
            catch (Exception ex)
            {
                return ReturnError(ex);
            }
        }

        /// <summary>
        /// Inserts an additional row in our database. 
        /// </summary>
        /// <returns></returns>
        [Route("newrecord")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> NewRecord() {   
            // first we create a json request parameter which has a sql parameters array
            // make an instance of the object that contains this method
            // the instance has the sqlBuilder object and tConnection object class need to init
            try {
                // TableName is read before ConvertToAscii, because that call takes the request by
                // ref and may replace it. The NewRecord(tbl, Pars) overload does the insert.
                SqlParams requestparam = await Request.Content.BodyToJson<SqlParams>();
                myConn.Connect();
                string tbl = requestparam.TableName; 
                ConvertToAscii(ref requestparam);
                string result = NewRecord(tbl, requestparam.Pars);
                myConn.Close();
                // An error result is returned bare, so the DynamicSql text is never appended to a
                // failure.
                if (IsError(result)) 
                    return Ok(result);
                // With DynamicLog on, the reply is the result, a space, then
                // DynamicAppCache.DynamicSql.
                if (DynamicAppCache.DynamicLog)
                    return Ok(result + ' ' + DynamicAppCache.DynamicSql);
                else
                    return Ok(result);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        /// <summary>
        /// Updates a row in a specified table in our database server.
        /// </summary>
        /// <returns></returns>
        [Route("updaterecord")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> UpdateRecord() {
            try {
                // Same flow as NewRecord, except the result always gets DynamicSql appended when
                // DynamicLog is on, even when it is an error.
                SqlParams requestparam = await Request.Content.BodyToJson<SqlParams>();
                myConn.Connect();
                string tbl = requestparam.TableName;
                ConvertToAscii(ref requestparam);
                string result = UpdateRecord(tbl, requestparam.Pars);
                myConn.Close();
                if (DynamicAppCache.DynamicLog)
                    return Ok(result + ' ' + DynamicAppCache.DynamicSql);
                else
                    return Ok(result);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        /// <summary>
        /// Updates a single field in our database server given a specific code.
        /// </summary>
        /// <returns></returns>
        [Route("updatefield")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> UpdateField() {
            try {
                // Runs the statement carried in Sql after base64 decoding by FromBase64String,
                // with Pars as its parameters, and returns ExecNonQuery's result string.
                RequestToUpdateField requestparam = await Request.Content.BodyToJson<RequestToUpdateField>();
                myConn.Connect();
                string result = myConn.ExecNonQuery(requestparam.Sql.FromBase64String
                    (), requestparam.Pars);
                myConn.Close();
                if (DynamicAppCache.DynamicLog)
                    return Ok(result + ' ' + DynamicAppCache.DynamicSql);
                else
                    return Ok(result);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }       
        /// <summary>
        /// Updates multiple fields in our database given a specific code or uid.
        /// </summary>
        /// <returns></returns>
        [Route("updatefields")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> UpdateFields() {
            try {
                RequestToUpdateField requestparam = await Request.Content.BodyToJson<RequestToUpdateField>();
                // Here the Sql bytes are decoded as UTF-8 text rather than through
                // FromBase64String as in UpdateField, so the client must send the statement's own
                // bytes.
                string s1 = Encoding.UTF8.GetString(requestparam.Sql);
                myConn.Connect();
                string result = myConn.ExecNonQuery(s1, requestparam.Pars);
                myConn.Close();
                if (DynamicAppCache.DynamicLog)
                    return Ok(result + ' ' + DynamicAppCache.DynamicSql);
                else
                    return Ok(result);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }
        /// <summary>
        /// Deletes a row based on a specific table in our database.
        /// </summary>
        /// <returns></returns>
        [Route("deleterecord")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> DeleteRecord() {
            try {
                // Same execution path as UpdateField: the base64 statement is decoded and run with
                // Pars.
                RequestToUpdateField requestparam = await Request.Content.BodyToJson<RequestToUpdateField>();
                myConn.Connect();
                string result = myConn.ExecNonQuery
                    (requestparam.Sql.FromBase64String (), requestparam.Pars);
                myConn.Close();
                if (DynamicAppCache.DynamicLog)
                    return Ok(result + ' ' + DynamicAppCache.DynamicSql);
                else
                    return Ok(result);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }   

        /// <summary>
        /// Appends the internal id wi to a new transaction.
        /// </summary>
        /// <returns></returns>
        [Route("newtranid")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> NewTranId() {
            // Module is the field list and Condition the where clause for FieldsFromId.
            try {
                RequestToModule requestparam = await Request.Content.BodyToJson<RequestToModule>();
                myConn.Connect();
                string flds = requestparam.Module, conds = requestparam.Condition;
                // Turns the MySQL query cache off for this session, so the read below sees current
                // values and not a cached row.
                myConn.ExecNonQuery("set session query_cache_type=0");
                string result = myConn.FieldsFromId(flds, conds);
                myConn.Close();
                return Ok(result);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        /// <summary>
        /// Builds the next transaction number from the params row whose date is 0.
        /// </summary>
        [Route("newtranno")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> NewTranNo() {
            try {
                RequestToModule requestparam = await Request.Content.BodyToJson<RequestToModule>();
                myConn.Connect();

                // Assumes Utils.Date() begins with a four-digit year.
                string year = Utils.Date().Substring(0, 4);

                // Going back one hour from 00:00:00 on January 1 of the current year lands in the
                // previous year, so year2 is the previous year. For a year Y it is Y-1.
                string year2 = Utils.DateAdd((-1).ToString(), "h", year + "0101 00:00:00").Substring(0, 4);
                // Clears the previous year's column on the date-0 row before reading.
                myConn.ExecNonQuery
                    (myConn.SqlParam("update params set " + year2 + "=null where date= 0"));

                // Reads the previous-year and current-year columns of that row. US separates the
                // two values.
                string result = myConn.FieldsFromId(year2 + " ^ " + year, "where date = 0");
                string[] flds = result.Split(Ascii.US);
                myConn.Close();
                // flds[0] must parse as an int. It is zero-padded to six digits and prefixed with
                // flds[1]. For example, flds {"57","X"} gives "X000057".
                return Ok(flds[1] + int.Parse(flds[0]).ToString("000000"));
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        /// <summary>
        /// Reads the current-year column for yesterday's uncancelled row and returns its first four
        /// characters wrapped in Ascii.SOH.
        /// </summary>
        [Route("tranexist")]
        [HttpPost]
        public async Task<IHttpActionResult> TranExist() {
            try {
                RequestToModule requestparam = await Request.Content.BodyToJson<RequestToModule>();
                string year = Utils.Date().Substring(0, 4);

                myConn.Connect();
                // Utils.Date() is used as a number, and one is subtracted from it to bind the
                // previous day.
                string result = myConn.FieldsFromId(year, myConn.SqlParam
                    ("where date = param(:p) and wncanceled =0", "p", int.Parse(Utils.Date()) - 1));
                string[] flds = result.Split(Ascii.RS);
                myConn.Close();
                // IfZero(year) puts the current year in place of a zero result. Left(4) keeps four
                // characters, as in SOH + "2R7Q" + SOH.
                return Ok(Ascii.SOH + flds[0].Left(4).IfZero(year) + Ascii.SOH);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        /// <summary>
        /// Runs a client query and returns it as a token, using counts to flag a connection that
        /// already has a registered analyzer run.
        /// </summary>
        [Route("query")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> Query() {
            try {
                RequestSql requestparam = await Request.Content.BodyToJson<RequestSql>();
                myConn.Connect();
                DataSet ds;
                DateTime ctime;
                DateTime timeBegin = DateTime.Now;

                // counts is static, so this lock is shared by every Query and QueryProgress call
                // on the server. The normal query below runs while it is held.
                lock (counts) {  // this is a set/get of the request's own connection, so lock is expected to have no contention
                    counts.TryGetValue(myConn.Count, out string ss);
                    // A stored entry means an analyzer run was registered for this connection
                    // count. The client gets a null body, which no valid result ever produces.
                    if (ss != null) {       // 1. a query on this connection is in exec and made a prog entry
                        myConn.Close();
                        return Ok<string>(null);    // 2. but client thread locks out due to updating of query cnt
                    }
                                            //no one will do valid conversion to a null, hence this is a sign that server thread is executing and client cannot preempt
                    if (requestparam.Analyzer) {   // soon as 1st thread sees that the conn is busy it will invoke progress polling
                        // Analyzer mode prefixes Sql with "analyze no write " and runs it, without
                        // base64 decoding.
                        ds = myConn.QuerySql(myConn.SqlParam
                            ("analyze no write " + requestparam.Sql, requestparam.Pars));

                        // The entry records the start time plus US and stays in counts, so later
                        // Query calls with the same count get null, and QueryProgress answers,
                        // until something removes it.
                        counts[myConn.Count] = timeBegin.ToString() + Ascii.US;  
                        return Ok("ok");
                    }
                    // The normal path decodes the base64 statement and runs it into Memtable with
                    // Pars.
                    ds = myConn.QuerySql(requestparam.Sql.FromBase64String(), requestparam.Memtable, requestparam.Pars);
                    ctime = DateTime.Now;
                    // The end time is recorded, and the entry for this count is removed after the
                    // query.
                    counts.TryRemove(myConn.Count, out ss);
                }
                if (DynamicAppCache.DynamicLog) {
                    myConn.Info(requestparam.Sql);
                    myConn.Info(DynamicAppCache.DynamicSql);
                    // When DynamicLog2EntryCount is one more than the list size, the list's first
                    // entry is written to the log file. When it is smaller, the last entry is
                    // written.
                    if (DynamicAppCache.DynamicLog2EntryCount -1 == DynamicAppCache.DynamicLog2.Count)   // query always getting executed
                        Ascii.AppendAllText(myConn.LogFile, new[] { "1st index DynamicSql: ", DynamicAppCache.DynamicLog2[0] });
                    else if (DynamicAppCache.DynamicLog2EntryCount < DynamicAppCache.DynamicLog2.Count)  // count2 counts 1st query
                        Ascii.AppendAllText(myConn.LogFile, new[] { "2nd+ index DynamicSql", DynamicAppCache.DynamicLog2[DynamicAppCache.DynamicLog2.Count - 1] });
                }
                myConn.Close();
                // The DataSet is converted after Close, because the data is already in memory.
                DataSetToJson token = myConn.DsToIntToken(ref ds, requestparam.Memtable);
                // Reports seconds from before the lock to the end of the query, so any time spent
                // waiting for the lock is included.
                token.CalConnection = ctime.Subtract(timeBegin).TotalSeconds;
                return ReturnQuery(token);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        /// <summary>
        /// Answers null when counts has no entry for this connection. Otherwise it prints two MySQL
        /// global status results to the console and returns 1.
        /// </summary>
        [Route("queryprogress")]
        [HttpPost]
        public async Task<IHttpActionResult> QueryProgress() {
            try {
                RequestSql requestparam = await Request.Content.BodyToJson<RequestSql>();
                myConn.Connect(); DataSet ds;
                // Only the lookup is locked. The status queries run after the lock is released.
                lock (counts) {
                    counts.TryGetValue(myConn.Count, out string ss);
                    if (ss == null)
                        return Ok<string>(null);
                }
                ds = myConn.QuerySql("show global status like 'Qcache_queries_in_cache'");
                Console.WriteLine(Utils.DsToStr(ref ds));
                ds = myConn.QuerySql("show GLOBAL STATUS LIKE '%t%escan%'");
                Console.WriteLine(Utils.DsToStr(ref ds));

                myConn.Close();
                return Ok(1);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        [Route("queries")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> Queries() {
            try {
                // The body is a JSON array of RequestSql. Each statement runs in order on the one
                // connection, and Sql is used without base64 decoding.
                List<RequestSql> requestparam = await Request.Content.BodyToJson<List<RequestSql>>();
                myConn.Connect();  
                List<DataSetToJson> results = new List<DataSetToJson>();
                // Any failing statement throws out of ForEach, and the results already gathered
                // are discarded.
                requestparam.ForEach(reqParam => {
                    DataSet ds=myConn.QuerySql(reqParam.Sql, reqParam.Memtable, reqParam.Pars);
                    results.Add(myConn.DsToIntToken(ref ds, reqParam.Memtable));
                });
                myConn.Close();

                // Serialized with Jil into a JSON array string, instead of going through
                // ReturnQuery as Query does.
                return Ok(JSON.Serialize<List<DataSetToJson>>(results, Options.Default));
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        [Route("queryrow")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> QueryRow() {
            try {
                RequestSql requestparam = await Request.Content.BodyToJson<RequestSql>();
                myConn.Connect();  
                // Returns QueryRow's string result for Sql and Pars as is.
                string result = myConn.QueryRow(requestparam.Sql, requestparam.Pars);
                myConn.Close();
                return Ok(result);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        [Route("querycol")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> QueryCol() {
            try {
                RequestSql requestparam = await Request.Content.BodyToJson<RequestSql>();
                myConn.Connect();  
                // Returns QueryCol's string result for Sql and Pars as is.
                string result = myConn.QueryCol(requestparam.Sql, requestparam.Pars);
                myConn.Close();
                return Ok(result);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        [Route("queryscalar")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> QueryScalar() {
            try {
                RequestSql requestparam = await Request.Content.BodyToJson<RequestSql>();
                myConn.Connect();  
                // Returns QueryScalar's string result for Sql and Pars as is.
                string result = myConn.QueryScalar(requestparam.Sql, requestparam.Pars);
                myConn.Close();
                return Ok(result);
            }
            catch (Exception ex) { 
                return ReturnError(ex);
            }
        }

        [Route("idfromfld")]
        [HttpPost]
        public async Task<IHttpActionResult> IdFromField() {
            try {
                RequestSql requestparam = await Request.Content.BodyToJson<RequestSql>();
                // Select names the column to search and goes through SqlName. Value is the value
                // IdFromField looks up.
                myConn.Connect();  string result = myConn.IdFromField(SqlName(requestparam.Select), requestparam.Value);
                myConn.Close();
                return Ok(result);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }



        [Route("version")]
        [HttpGet]

        public IHttpActionResult Version() {
            try {
                // Returns the application version string.
                return Ok(TApp.Version);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        [Route("date")]
        [HttpGet]
        public IHttpActionResult Date() {
            try {
                // The server date must be numeric, or Convert.ToInt32 throws and ReturnError
                // answers.
                return Ok(Convert.ToInt32(Utils.DateSvr()));
            }
            catch (Exception ex) { 
                return ReturnError(ex);
            }
        }

        [Route("enableimportdata")]
        [HttpGet]
        public IHttpActionResult EnableImportData() {
            try {
                // Reads the Config section with an empty key name.
                string mode = TAppRegistry.Read("Config", "");
                // Case-sensitive "yes" anywhere, or "-imp" in any case, gives "yes". For example,
                // "auto-IMP" gives "yes" and "Yes" gives "no".
                return Ok(mode.Contains("yes") || mode.ToLower().Contains("-imp") ? "yes" : "no");
            }
            catch (Exception ex) { return ReturnError(ex); }
        }

        [Route("fldfromid")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> FieldFromId() {
            try {
                RequestSql requestparam = await Request.Content.BodyToJson<RequestSql>();
                myConn.Connect();
                // The statement goes to ExecScalar as sent, with no parameters.
                object result = myConn.ExecScalar(requestparam.Sql);
                myConn.Close();
                // Convert.ToString turns a null or DBNull scalar into an empty string.
                return Ok(Convert.ToString(result));
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        [Route("fldsfromid")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> FieldsFromId() {
            try {
                RequestSql requestparam = await Request.Content.BodyToJson<RequestSql>();
                myConn.Connect();
                // OtherFields is the field list and Condition the where clause. The values come
                // back delimited by FieldsFromId.
                string result = myConn.FieldsFromId
                    (requestparam.OtherFields, requestparam.Condition);
                myConn.Close();
                return Ok(result);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        [Route("checkexist")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> CheckExist() {
            try {
                RequestSql requestparam = await Request.Content.BodyToJson<RequestSql>();
                myConn.Connect();
                TLog log = NewLogFile();
                log.Info("checkexist raw sql : " + requestparam.OtherFields);
                log.Info("val = " + requestparam.Condition);
                // OtherFields carries the statement text, and Condition is bound to its :p
                // placeholder. The logs record both inputs and the statement after binding.
                string sqlstr = myConn.SqlParam(requestparam.OtherFields, "p", requestparam.Condition);
                // The first column of the first row, turned into a string, is the reply. No row
                // gives an empty string.
                object result = myConn.ExecScalar(sqlstr);
                log.Info("executed sql : " + sqlstr);
                myConn.Close();
                return Ok(Convert.ToString(result));
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        [Route("idname")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> IdName() {
            try {
                RequestSql requestparam = await Request.Content.BodyToJson<RequestSql>();
                myConn.Connect();
                // Same call as FieldsFromId: OtherFields is the field list and Condition the where
                // clause.
                string result = myConn.FieldsFromId(requestparam.OtherFields, requestparam.Condition);
                myConn.Close();
                return Ok(result);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        [Route("nonquery")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> NonQuery() {
            try {
                RequestSql requestparam = await Request.Content.BodyToJson<RequestSql>();
                myConn.Connect();
                // Decodes the base64 statement and runs it with Pars.
                string result = myConn.ExecNonQuery(requestparam.Sql.FromBase64String(), requestparam.Pars);
                myConn.Close();
                if (DynamicAppCache.DynamicLog)
                    return Ok(result + ' ' + DynamicAppCache.DynamicSql);
                else
                    return Ok(result);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        /// <summary>
        /// Saves an uploaded file, updates upload progress after each chunk, then loads the file
        /// through the table's schema reader chosen by FilterType.
        /// </summary>
        [Route("uploadfile")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> UploadFile() {
            try {
                // A non-multipart request gets an "err" reply with status 200, not an HTTP error.
                if (!Request.Content.IsMimeMultipartContent()) {
                    return Ok("err ^ invalid post");
                }
                // Multipart parts are first written under the process's current directory in
                // upload/temp. The final copy goes under the site's ~/upload/file.
                var provider = new MultipartFormDataStreamProvider
                    (Directory.GetCurrentDirectory() + "/upload/temp"); NameValueCollection nvc;
                string folder = HostingEnvironment.MapPath("~/upload/file");
                // Unwrap turns the nested continuation into one task. An exception thrown inside
                // either continuation surfaces at this await and reaches ReturnError.
                IHttpActionResult uploaded = await Request.Content.ReadAsMultipartAsync(provider).ContinueWith(task => {
                    if (task.IsFaulted || task.IsCanceled)
                        throw task.Exception;
                    // Form fields are read by position: 0 is the numeric id, 1 the file name and 2
                    // the table name.
                    nvc = provider.FormData;
                    // The stream from this read only feeds the fault check. The file data comes
                    // from the temp file the provider saved.
                    return Request.Content.ReadAsStreamAsync().ContinueWith<IHttpActionResult>(readTask => {
                        if (readTask.IsFaulted || readTask.IsCanceled)
                            throw readTask.Exception;
                        // Only the first file part is copied.
                        Stream input = new FileStream(provider.FileData[0].LocalFileName, FileMode.Open);
                        // uint.Parse throws if the first form field is not a non-negative integer.
                        uint id = uint.Parse(nvc[0]);
                        // Path.GetFileName drops any directory part the client sent, so the file
                        // lands directly in folder.
                        string newFileName = Path.GetFileName(nvc[1]);
                        string table = nvc[2];
                        // CurrentProgress is shared with uploadResult, which reads and clears it.
                        UploadProgress pr = CurrentProgress;
                        pr.FileName = newFileName; pr.ServerFound = Utils.Date();
                        using (Stream outputStream = new FileStream
                            (folder + @"/" + newFileName, FileMode.Create)) {
                            // k is the chunk size, i and ii the bytes copied, j the chunk counter
                            // for logging, and kk the temp file length.
                            int i = 0, j = 0, k = 4096, ii = 0, kk = (int)input.Length, readLen = 0, sum = 0;
                            byte[] buffer = new byte[k]; string sql;
                            while ((readLen = input.Read(buffer, 0, k)) > 0) {
                                outputStream.Write(buffer, 0, readLen);
                                // After every chunk the running total goes into the progress
                                // object, and an update built from SaveInProg is sent without
                                // waiting for it.
                                pr.NumBytesRead = (sum += readLen); sql = SqlBuilder.SqlUpdateId +
                                    myConn.SqlParamParse(table, Creds.Id, pr.SaveInProg());
                                myConn.ExecAsyncNonQuery(sql);
                                // When 10 or fewer chunks remain, the buffer grows to the whole
                                // remainder. For a 50000-byte file: i reaches 12288, and 37712 is
                                // at most 40960, so k becomes 37712. The next read gets the last
                                // 33616 bytes, and the loop ends on a 0-byte read.
                                if (kk - i <= k * 10) {
                                    k = kk - i;
                                    buffer = new byte[k];
                                }
                                // i is only advanced after the size check, so that check uses the
                                // offset before the current chunk.
                                i += readLen;
                                j++; ii += readLen;
                                // Logs the cumulative byte count once every ten chunks.
                                if (j == 10) {
                                    j = 0;
                                    Info("bytes=" + ii);
                                }
                            }
                        }
                        // The table name is turned into a schema. The data schema is loaded for
                        // the form id, and the chart is built from it.
                        DynamicSchema dicObjSchema = table.ToTableSchema();
                        DataSchema schema = DataSchema.Load(dicObjSchema, id);
                        Chart chart = Chart.Load(schema);
                        FileInfo fInfo = new FileInfo(folder + @"/" + newFileName);
                        // The result token starts from the table schema and the saved file's
                        // length on disk.
                        UploadResult objResult = UploadResult.Load(chart.TableSchema, fInfo.Length);

                        DataSet objDataSet;
                        string strFilePath = objResult.UpdatedFilePath;
                        // FilterType picks the reader that fills a DataSet from the saved file or
                        // from tables. NOTHING_AFFECTED and unknown types reply at once, with no
                        // data extraction.
                        switch (chart.TableSchema.FilterType)
                        {
                            case Reading.BIO:
                                objDataSet = chart.IsBio(strFilePath);
                                break;
                            case Reading.BIO_FILM:
                                objDataSet = chart.IsBioFilm(dicObjSchema, id,strFilePath);
                                break;
                            case Reading.FILM:
                                objDataSet = chart.IsFilm(objResult.UpdatedFilePath);
                                break;
                            case Reading.CES:
                                objDataSet = chart.IsCes(strFilePath);
                                break;
                            case Reading.ORDER_SCHEDULE:
                                objDataSet = chart.IsOrderScheduleTable();
                                break;
                            case Reading.NOTHING_AFFECTED:
                                return Ok(objResult.ToToken(!chart.TableSchema.IsUploadSchema));
                            case Reading.SCHEDULE_CONSTRUCTION:
                                objDataSet = chart.IsScheduleConstruction();
                                break;
                            default:
                                return Ok(objResult.ToToken(!chart.TableSchema.IsUploadSchema));
                        }

                        // The extracted DataSet is stored through the chart, then the upload token
                        // is returned.
                        chart.ExtractDataStoreDB(objDataSet); return Ok((
                            chart.TableSchema.FilterType == Reading.NOTHING_AFFECTED ? 
                            objResult.ToToken() : objResult.ToToken(!chart.TableSchema.IsUploadSchema)));
                    });
                }).Unwrap();
                return uploaded;
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        /// <summary>
        /// Reports the state of the last upload, or puts the file aside when the upload must be
        /// redone or is still running.
        /// </summary>
        [Route("uploadresult")]
        [HttpPost]
        public async Task<IHttpActionResult> uploadResult() {
            // uids not passed as indirect query parms are in the URI, because it goes again to the controller method
            RequestSql requestparam = await Request.Content.BodyToJson<RequestSql>();
            try {
                // Reads the progress object that UploadFile filled.
                UploadProgress pr = CurrentProgress; 
                int NumBytesRead = 0; string newFileName = "";
                string schema = ""; string serverDate = ""; string serverTime = ""; long fileSize=0;
                // A missing progress object or a "redo" mark puts the file aside. pr?.FileName
                // passes null when there is no progress object. When the first MarkProgress call
                // returns anything else, the next branch calls it again.
                if (pr == null || pr.MarkProgress(Request.RequestUri) == "redo") 
                    newFileName = ShelveFile(pr?.FileName);
                else if (pr.MarkProgress(Request.RequestUri) == "inprogress")   // additional cmdReadAllServer on client
                    newFileName = ShelveFile(pr.FileName);
                else {                                                       
                    // Completed upload: its figures are copied out before the progress object is
                    // cleared.
                    schema = pr.Schema; NumBytesRead = pr.NumBytesRead;
                    serverDate = pr.ServerDate; serverTime = pr.ServerTime; fileSize = pr.ClientFileSize;
                    // Clearing it means a second call gets the redo path with empty figures.
                    CurrentProgress = null; // ditch for conflict in an update
                }
                // Reply shape: name ^ bytes ^ schema ^ date ^ time ^ size. The put-aside paths
                // send "name ^ 0 ^  ^  ^  ^ 0".
                return Ok(newFileName + " ^ " + NumBytesRead /*bytes recorded in progress markers*/ + 
                   " ^ " + schema + " ^ " + serverDate + " ^ " + serverTime + " ^ "+ fileSize /*file from client side gets it */);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        [Route("progress")]
        [HttpPost]
        public async Task<IHttpActionResult> Progress() {
            // JSON body always paired with body serialization
            RequestSql requestparam = await Request.Content.BodyToJson<RequestSql>();
            try {

                // Always answers "inprogress". The body is parsed before the try, so a malformed
                // body does not reach ReturnError.
                return Ok("inprogress");
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
        }

        [Route("marktime")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> MarkDateMin()
        {
            // The body is parsed only to accept the call, and its fields are not read below.
            RequestUpdateTime requestparam = await Request.Content.BodyToJson<RequestUpdateTime>();
            try
            {
                myConn.Connect();
                // Updates dbref with today's date and time bound as d and t. It replies with an
                // empty 200.
                myConn.ExecNonQuery("update dbref set updatelog = concat(wn, '_', param(:d), '_', group_concat(wn)), updatelog2 = null, updatetime = param(:t), updatedate = param(:d)", "d", Utils.Date(), "t", Utils.Time());
                myConn.Close();
                return Ok();
            }
            catch (Exception ex)
            {
                return ReturnError(ex);
            }
        }

        /// <summary>
        /// Marks every row of a table as read, stamped with today's date and time.
        /// </summary>
        [Route("markvalue")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> MarkValue() {
            RequestUpdateTime requestparam = await Request.Content.BodyToJson<RequestUpdateTime>();
            try {
                myConn.Connect();
                // The raw body text, after SqlName, becomes the table name in the update.
                string METER_INFO = await Request.Content.ReadAsStringAsync();
                // Sets meter_status to READ and stamps readdate and readtime on each row, since
                // there is no where clause.
                string sql = "update " + SqlName(METER_INFO) + " set meter_status= \"READ\", readdate= param(:d), readtime= param(:t)";
                myConn.ExecNonQuery(myConn.SqlParam(sql,"d", Utils.Date(),"t", Utils.Time()));
                myConn.Close();
                return Ok("accept");
            }
            catch (Exception ex) { return ReturnError(ex); }
        }

        /// <summary>
        /// Counts subaccount rows for the current user's parameter id or for the current connection
        /// id.
        /// </summary>
        [Route("countsubaccts")]
        [HttpPost]
        public async Task<IHttpActionResult> CountSubAccts() {
            // JSON body unused, but still serialized by the framework cause we expect this
            RequestUpdateTime requestparam = await Request.Content.BodyToJson<RequestUpdateTime>();
            try {
                myConn.Connect();

                // The mn_admin value for the user in sys_params must parse as a long, or the call
                // fails through ReturnError.
                long pid = long.Parse(Utils.FieldsFromId(myConn, "sys_params", "mn_admin", Creds.Name));

                // AND binds tighter than OR, so the filter is (signdate before today and wn = pid)
                // or wn = connection id. The date is inlined as a number, and the connection id
                // must parse as a uint.
                DataSet ds = myConn.QuerySql("select count(*) from " + TableReference(myConn, "subac") +
                    " where signdate <" + Utils.Date() + " and " + Utils.SqlParam("wn=p", "p", pid) + " or wn=param(:c)"
                    , "c", uint.Parse(Utils.ConnectionId()));
                myConn.Close();
                // The DataSet was filled before Close, so serializing it afterwards works.
                return Ok(myConn.DsToStr(ref ds));
            }
            catch (Exception ex)
            {
                return ReturnError(ex);
            }
        }

        /// <summary>
        /// Copies up to three signatory rows, for the checker, approver and preparer ids, and
        /// returns a stamp made from the date, time slice, user id and a count.
        /// </summary>
        [Route("savesignatories")]
        [HttpPost]
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> SaveSignatories() {
            // JSON body model of 2 tables[], we will only consider the creds id and signatories
            // shuld be called idCheckedBy, idApprovedBy, idPreparedBy so it's easily serializable
            // uids not passed as indirect query parms are in the URI, because it goes again to the controller method
            RequestSql requestparam = await Request.Content.BodyToJson<RequestSql>();
            try {
                // A zero id means that role was not given.
                int a = requestparam.idCheckedBy, b = requestparam.idApprovedBy, c = requestparam.idPreparedBy;
                myConn.Connect();
                myConn.ExecNonQuery(myConn.SqlParam("select max(signid) from " + TableReference(myConn, "signatories") +
                    " where " + Creds.Id + "=param(:c)", "c", Creds.Id));
                // Returns RS-separated rows whose US-separated fields are wn, signtyp, wname,
                // signdoc, signrole and signdate. The order of the rows decides which details go
                // with a, b and c.
                string result = myConn.FieldsFromId("wn ^ signtyp ^ wname ^ signdoc ^ signrole ^ signdate",
                   " a = param(:a) or b=param(:b) or c=param(:c)", "a", a, "b", b, "c", c);
                string[] signatures = result.Split(Ascii.RS);
                // Nothing is inserted unless a is non-zero. b and c are only inserted together,
                // when both are non-zero, and need the second and third result rows.
                if (a != 0) {
                    string[] details = signatures[0].Split(Ascii.US);
                    string result2 = myConn.ExecNonQuery(myConn.SqlParam("insert into " +
                        TableReference(myConn, "signatories") + " set wn=param(:a), signtyp=param(:b), wname=param(:c), signdoc=param(:d), signrole=param(:e), signdate=param(:f)",
                        "a", a,"b", details[1], "c", details[2], "d", details[3], "e", details[4], "f", details[5]));
                    if (b != 0 && c != 0) {
                        string[] details2 = signatures[1].Split(Ascii.US);
                        string result3 = myConn.ExecNonQuery(myConn.SqlParam("insert into " + 
                            TableReference(myConn, "signatories") + " set wn=param(:a), signtyp=param(:b), wname=param(:c), signdoc=param(:d), signrole=param(:e), signdate=param(:f)",
                            "a", b, "b", details2[1], "c", details2[2], "d", details2[3], "e", details2[4], "f", details2[5]));
                        string[] details3 = signatures[2].Split(Ascii.US);
                        string result4 = myConn.ExecNonQuery(myConn.SqlParam("insert into " + 
                        TableReference(myConn, "signatories") + " set wn=param(:a), signtyp=param(:b), wname=param(:c), signdoc=param(:d), signrole=param(:e), signdate=param(:f)",
                        "a", c, "b", details3[1], "c", details3[2], "d", details3[3], "e", details3[4], "f", details3[5]));
                    }
                }
                // Date × 10000 + time slice, then Creds.Id, then an eight-digit count. For
                // example, time slice 37, id 5 and count 12 end in "0037" + "5" + "00000012".
                return Ok((long.Parse(Utils.Date()) * 10000 + Utils.TimeSlice()).ToString() + 
                   Creds.Id + (Convert.ToInt32(myConn.FieldsFromId("count(*)", System.Web.HttpContext.Current.Request.PathFilter()))).ToString("00000000"));
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }
            finally {
                // The connection is closed in finally, so it also closes when an error occurs.
                myConn.Close();
            }
        }


        /// <summary>
        /// Self-joins signatories on wn to return every row that shares a wn with the current
        /// user's rows, prefixed by txtbin and Ascii.GS.
        /// </summary>
        [Route("getsignatories")]
        [HttpPost]
        public async Task<IHttpActionResult> GetSignatories() {
            // JSON body unused, but still serialized by the framework cause we expect this method to receive an object
            // uids not passed as indirect query parms are in the URI, because it goes again to the controller method
            RequestUpdateTime requestparam = await Request.Content.BodyToJson<RequestUpdateTime>();
            try {
                myConn.Connect();
                // The current user's Id is used as the column name in s1 and also bound as the
                // value to match.
                DataSet ds = myConn.QuerySql("select s2.* from " + TableReference(myConn, "signatories") +
                    " s1 left join " + TableReference(myConn, "signatories") + " s2 on s1.wn = s2.wn where s1." + Creds.Id + "=param(:a)"
                    , "a", Creds.Id);
                string result = txtbin + Ascii.GS + myConn.SqlParamParse(myConn.DsToStrBeauty(ref ds));
                myConn.Close();
                return Ok(result);
            }
            catch (Exception ex) {
                return ReturnError(ex);
            }

        }

        /// <summary>
        /// Checks or creates an access code for a branch. It returns the matching is_code rows as
        /// text, and may move a slot id to a tagged value. The method has no try, so exceptions
        /// leave the action unhandled here.
        /// </summary>
        [Route("newcode")]
        [HttpPost]
        public async Task<IHttpActionResult> NewCode() {
            // JSON body model of 2 tables[], we will only consider the creds id and signatories
            // uids not passed as indirect query parms are in the URI, because it goes again to the controller method                                                                       
            RequestSql requestparam = await Request.Content.BodyToJson<RequestSql>();
            // Condition is used twice: through SqlName it is the branch column name, and as is it
            // is the bound bcode value. Pp is the code, Pp3 the password hash and Sql the default
            // record for a new code.
            string code = requestparam.Pp; string branchCode = SqlName(requestparam.Condition); string hashPass = requestparam.Pp3;
            string defaul = requestparam.Sql;
            // Every call waits five seconds before touching the database.
            await System.Threading.Tasks.Task.Delay(5000);
            myConn.Connect(); 
            // other expected fields
            // pp2 = exp date; pp3 = hashpass; sp1 = or clause; id = tranlink/alt id
            string selthis = "[" + requestparam.Condition + ']' + requestparam.Condition;
            // The selthis tag built above is "[" + Condition + "]" + Condition, so Condition "br1"
            // gives "[br1]br1". It is later written into the id column.
            SqlBuilder sql = new SqlBuilder();
            // First counts the slots with ids 0 to 8 for this branch and code, without checking
            // the password.
            sql.Select("count(1) as cnt").From("is_code")
                   .Where(branchCode + "=:bcode and wcode = :code and id<=8 and id>=0")
                   .AndIfNeeded("2"); DataSet ds = myConn.QuerySql(sql, "bcode", requestparam.Condition, "code", code);
            DataRow dr = ds.Tables[0].Rows[0];
            string result; int count = Convert.ToInt32(dr["cnt"]);
            // No slot yet: a zero record is added from the default text, then the new rows are
            // read back and returned.
            if (count == 0) {   // seed is 9 digit code
                result = "lahat: " + count;
                AddRecWithZero(defaul);   // plus other fields
                sql = new SqlBuilder();
                sql.Select(null).From("is_code")
                   .Where(branchCode + "=:bcode and wcode = :code and id<=8 and id>=0")
                   .AndIfNeeded("2"); ds = myConn.QuerySql(sql, "bcode", requestparam.Condition, "code", code);
                result = DsToStr(ref ds); myConn.Close(); return Ok(result);   // NEW CODE
            } else {
                // The code exists, so the count is repeated with the password hash and id at least
                // 0.
                sql = new SqlBuilder();
                sql.Select("count(1) as cnt").From("is_code")
                   .Where(branchCode + "=:bcode and wcode = :code and pp3 =:pass and id>=0")
                   .AndIfNeeded("2"); ds = myConn.QuerySql(sql, "bcode", requestparam.Condition,
                   "code", code, "pass", hashPass);
                dr = ds.Tables[0].Rows[0]; count = Convert.ToInt32(dr["cnt"]);
                // No row matches the password. DateDiff gets the count row, then the rows matching
                // code and hash are returned with no id limit.
                if (count == 0) {   // as invalid entry code login, increment tranlink field
                    result = "walang laman: " + count;
                    DateDiff(dr);   // IncrementSelect 
                    sql.ReInit();
                    sql.Select(null).From("is_code")
                       .Where(branchCode + "=:bcode and wcode = :code and pp3 =:pass");
                    ds = myConn.QuerySql(sql, "bcode", requestparam.Condition, "code", code,
                        "pass", hashPass);
                    result = DsToStr(ref ds); myConn.Close(); return Ok(result);          // WRONG PASSWORD
                } else {
                    // For each id group, pp4 is kept when the minutes between CurrentTime and pp2
                    // at today's clock time exceed pp4, or when the lowest id is 0. Otherwise it
                    // becomes "---". selone is the group's lowest id.
                    sql.ReInit();
                    sql.Select("foundone.id,wcode,wdesc, if(timestampdiff(minute," + CurrentTime +
                      ", concat(pp2,' ',curtime()))>pp4 or min(id)=0, pp4,'---') as pp4,pp2,min(id) as selone")
                       .From("is_code as foundone")
                       .Where(branchCode + "=:bcode and wcode= :code and pp3 = :pass and id>=0 group by id")
                       .AndIfNeeded("2"); ds = myConn.QuerySql(sql, "bcode", requestparam.Condition,
                       "code", code, "pass", hashPass);
                    // Only the first group row decides the outcome.
                    DataRow row = ds.Tables[0].Rows[0];
                    int sel = Convert.ToInt32(row["selone"]);
                    string exp = row["pp4"].DB2s();  // Compute 7 minutes
                    // "---" means the time window was not exceeded, so the slot with id sel is
                    // returned.
                    if (exp == "---") {
                        sql.ReInit();
                        sql.Select(null)
                           .From("is_code")
                           .Where(branchCode + "=:bcode and wcode = :code and pp3 =:pass and id=" + sel)
                           .AndIfNeeded("2");
                        ds = myConn.QuerySql(sql, "bcode", requestparam.Condition, "code",
                            code, "pass", hashPass);
                    } else {
                        // Otherwise the id-0 row is returned. Its id cell shows the selthis tag,
                        // and sel is reset to 0.
                        sql.ReInit();
                        sql.Select("foundone.id, wcode,wdesc, if(timestampdiff(minute," + CurrentTime + ",concat(pp2,' ',curtime()))>pp4 or id=0, pp4,'---') as pp4,pp2, id")
                           .From("is_code as foundone")
                           .Where(branchCode + "=:bcode and wcode= :code and id=0")
                           .AndIfNeeded("2"); ds = myConn.QuerySql(sql, "bcode", requestparam.Condition,
                           "code", code, "pass", hashPass);
                        row = ds.Tables[0].Rows[0]; row["id"] = selthis; sel = 0; 
                        //  ?zero& asks nicely if login cred is ZERO coded because its in its grace
                    }
                    // The reply text is taken before any update, so it shows the rows as they
                    // were.
                    result = DsToStr(ref ds);
                    // Only slots 1 to 8 from the "---" path are updated: id becomes selthis, pp0
                    // the current user id, and tranlink 0. The id-0 path set sel to 0, so it never
                    // updates.
                    if (sel <= 8 && sel != 0) {
                        SqlBuilder sql2 = new SqlBuilder();
                        sql2.Update("is_code").Set("id = param(:k), pp0 = param(:l), tranlink = 0")
                            .From("is_code").Where(branchCode + "=:bcode and wcode = :code and pp3 =:pass");
                        myConn.ExecNonQuery(myConn.SqlParam(sql2.ToString(), "bcode", requestparam.Condition,
                        "k", selthis, "l", Creds.Id, "code", code, "pass", hashPass));
                    }
                    myConn.Close();
                    return Ok(result);
                }
            }
        }
    }
}
