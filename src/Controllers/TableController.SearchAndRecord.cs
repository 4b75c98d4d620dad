/*
 * Implements table-controller HTTP actions that turn JSON request bodies into MySQL statements: a
 * single-row search, a pattern list search, a password change, and generic insert and update of
 * one record. Each action reads its body with TWebUtil.RequestJson and builds SQL text from the
 * request's table, field and condition strings, passed through SqlName, SqlNames or SqlOperator.
 * Values are bound as MySqlParameter objects, and the statement runs on the shared ApCon
 * connection. Insert and update first run an optional duplicate probe for selected parameters,
 * then execute, call an optional hook from TWebUtil.SqlExecAfter and log the action through
 * TWebUtil.UploadOplog; any exception becomes a response through ExceptionMessage.
 */
using Jil;
using JilFormatter;
using MySql.Data.MySqlClient;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using TLibs;
using TWebApi;

namespace AmsServer.Controllers
{
    public partial class TableController : ApiController
    {
        #region [v.1.0.0.7; 2019-05-02 修改 V]

        /// <summary>
        /// 按通配符进行数据库搜索,返回指定数量的查询结果。
        /// 功能涵盖: 模糊查询、下一页查询 和 WildCards查询
        /// </summary>
        /// <returns></returns>
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> SearchNext3()
        {
            // A failure while reading the body, building the SQL or querying, such as a null Sql,
            // is caught below and answered by ExceptionMessage.
            try
            {
                RequestSearchNext3 Request = await TWebUtil.RequestJson<RequestSearchNext3>(this.Request);
                // Callers may use '*' as the wildcard; it becomes LIKE's '%' before the length
                // test, so "*" and "%" both count as one character.
                string sql = Request.Sql.Replace('*', '%');
                // cond is either empty or "and", chosen by IsNE on Operator with an empty string;
                // it is placed between the parenthesised Cond and the trailing " @limit".
                string cond = Request.Operator.IsNE("") ? "" : "and";

                #region mode
                // The length of Sql picks the mode: empty builds a row query over OtherFields, any
                // single character builds a count, and longer text becomes the head of the
                // caller's own statement.
                switch (sql.Length)
                {
                    case 0:
                        sql = "select " + SqlNames(Request.OtherFields) +
                              " from " + SqlName(Request.TableName) +
                              " where " + SqlOperator(Request.Operator) +
                              " (" + Request.Cond +
                              ") " + cond +
                              " @limit";
                        break;
                    case 1:
                        sql = "select count(1) from " + SqlName(Request.TableName) +
                              " where " + SqlOperator(Request.Operator) +
                              " (" + Request.Cond +
                              ") " + cond +
                              " @limit";
                        break;
                    default:
                        string addition;
                        // Default is reached only at length two or more, so sql[1] exists; for
                        // "%x..." the addition is "x%", put before @code and after order by.
                        if (sql[0] != '%')
                        {
                            addition = string.Empty;
                        }
                        else
                        {
                            char cNic = sql[1];
                            addition = cNic.ToString() + "%";
                        }

                        // The caller's text is kept whole, leading characters included, and the
                        // where tail is appended to it.
                        var sqlName = sql;
                        sql = sqlName +
                              " where " + addition +
                              "@code" + SqlOperator(Request.Operator) +
                              " (" + Request.Cond +
                              ") order by " + addition +
                              " " + cond +
                              " @limit";

                        break;
                }
                #endregion mode

                MySqlParameter[] pars;
                // @code is always bound; when Pars is present its converted parameters come first
                // and @code is appended last.
                if (Request.Pars == null)
                {
                    pars = new MySqlParameter[1] { new MySqlParameter("@code", Request.Code) };
                }
                else
                {
                    pars = Request.Pars.ToSqlPars().Append(new MySqlParameter("@code", Request.Code)).ToArray();
                }

                using (var dr = TDbHelper.SearchDataReader(ApCon, sql, pars))
                {
                    // Only the first row is read and later rows are ignored; each column goes
                    // through ToString, so numbers reach the client as text and DBNull becomes an
                    // empty string.
                    if (dr.Read())
                    {
                        int dc = dr.FieldCount;
                        string[] results = new string[dc];
                        for (int i = 0; i < dc; i++)
                        {
                            results[i] = dr.GetValue(i).ToString();
                        }
                        return Ok(JSON.Serialize(results, ApContext.DefOptions));
                    }
                }
                // Reached when the query returns no row.
                return NoData();
            }
            catch (Exception ee)
            {
                return ExceptionMessage(ee);
            }
        }

        #endregion [v.1.0.0.7; 2019-05-02 修改 ^]

        #region class Requests
        /// <summary>
        /// Class RequestSearchNext3 按通配符进行数据库搜索,返回指定数量的查询结果
        /// </summary>
        public class RequestSearchNext3
        {
            public uint Length;
            public string Code;
            public sbyte Mode;
            public string[] Pars;
            /// <summary>
            /// Its length after '*' becomes '%' selects the query mode in SearchNext3.
            /// </summary>
            public string Sql;
            public string TableName;
            /// <summary>
            /// Inserted verbatim inside parentheses after the operator.
            /// </summary>
            public string Cond;
            public string Operator;
            public string OtherFields;
        }
        #endregion class Requests

        #region [V.1.0.0.2; 2019-05-07 修改 V]

        /// <summary>
        /// 模糊查询:根据编码或姓名进行模糊查询,返回每个匹配记录的其中的几个关键字段的内容
        /// </summary>
        /// <returns></returns>
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> SearchLike3()
        {
            try
            {
                RequestSearchLike3 Request = await TWebUtil.RequestJson<RequestSearchLike3>(this.Request);

                // Lengths of two or more leave the caller's text as the start of the query; the
                // where, order and limit tail is appended to it below.
                string sql = Request.Sql.Replace('*', '%');

                #region mode
                switch (sql.Length)
                {
                    case 0:
                        sql = "select " + SqlNames(Request.OtherFields) + " from " + SqlName(Request.TableName);
                        break;
                    case 1:
                        sql = "select count(1) from " + SqlName(Request.TableName);
                        break;
                }
                #endregion mode

                string value;
                // Every ';'-separated part is followed by '%', so "ab;cd" gives "ab%cd%", "ab"
                // gives "ab%" and an empty Value gives "%", which matches every row; a null Value
                // throws.
                string[] ways = Request.Value.Split(new char[] { ';' });
                if (ways.Length == 1)
                {
                    value = ways[0] + "%";
                }
                else
                {
                    value = "";
                    for (int i = 0; i < ways.Length; i++)
                    {
                        value = value + ways[i] + "%";
                    }
                }

                MySqlParameter[] pars;
                // @where is always bound, after any converted Pars.
                if (Request.Pars == null)
                {
                    pars = new MySqlParameter[1] { new MySqlParameter("@where", value) };
                }
                else
                {
                    pars = Request.Pars.ToSqlPars().Append(new MySqlParameter("@where", value)).ToArray();
                }

                List<string[]> msg = new List<string[]> { };
                // With IsWhere 0 the base text has no WHERE, so " where Field like @where" is
                // added and Cond follows it directly, needing its own leading connector; any other
                // IsWhere means Cond carries the WHERE clause and the LIKE test is joined with
                // "and". Rows are ordered by Field and capped at 20.
                using (var dr = TDbHelper.SearchDataReader(ApCon,
                                     sql +
                                     (Request.IsWhere == (sbyte)0
                                         ? " where " + SqlName(Request.Field) + " like @where " + Request.Cond
                                         : Request.Cond + " and " + SqlName(Request.Field) + " like @where ") +
                                     " order by " + SqlName(Request.Field) +
                                     " limit 20",
                                       pars))
                {
                    // ReadAll gathers the rows into msg; when nothing matches the empty list is
                    // still returned through OkJson rather than NoData.
                    TDbHelper.ReadAll(dr, msg);
                }
                return TWebUtil.OkJson(msg);
            }
            catch (Exception ee)
            {
                return ExceptionMessage(ee);
            }

        }

        #endregion [V.1.0.0.2; 2019-05-07 修改 ^]
        #region class Requests
        /// <summary>
        /// Class RequestSearchLike3 模糊查询:根据编码或姓名进行模糊查询,返回每个匹配记录的其中的几个关键字段的内容
        /// </summary>
        public class RequestSearchLike3
        {
            public uint Length;
            public string ActForm;
            public string Code;
            public sbyte IsWhere;
            public sbyte Mode;
            public byte MaxViewSum;   //自定义查询结果返回的最大数量
            public string[] Pars;
            public string Sql;
            public string Field; //匹配记录的列名
            public string Cond;
            public string TableName;
            public string OtherFields; //请求表中要返回的其它列的名称
            public string Value;
        }
        #endregion class Requests

        /// <summary>
        /// 修改密码
        /// </summary>
        /// <returns></returns>
        public async Task<IHttpActionResult> ChangePassword3()
        {
            try
            {
                RequestChangePassword Request = await TWebUtil.RequestJson<RequestChangePassword>(this.Request);
                long insertId = 0;
                int affectedrows = 0;
                // The current value sits in the WHERE, so a row changes only when both id and
                // stored value match.
                var sql = "update " + SqlName(Request.TableName) +
                          " set " + SqlName(Request.PpField) +
                          "=@new where id=@id and " + SqlName(Request.PpField) +
                          "=@old";
                // Both the old and new values pass through ToSqlStr, so the stored value is
                // compared and written in the same form.
                ApCon.ExecuteNonQuery(sql, ref insertId, ref affectedrows,
                  new MySqlParameter("id", MySqlDbType.Int32) { Value = Request.UserId },
                  new MySqlParameter("@old", MySqlDbType.VarChar) { Value = Request.OldPp.ToSqlStr() },
                  new MySqlParameter("@new", MySqlDbType.VarChar) { Value = Request.NewPp.ToSqlStr() });
                // Zero affected rows, from a wrong old value or an unknown id, gives NoData;
                // success returns an empty Ok.
                return affectedrows > 0 ? Ok<object>(null) : NoData();
            }
            catch (Exception ee)
            {
                return ExceptionMessage(ee);
            }
        }


        /// <summary>
        /// Inserts one record built from Pars into TableName and returns the insert id reported by
        /// ExecuteNonQuery.
        /// </summary>
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> NewRecord3()
        {
            try
            {
                RequestNewRecord Request = await TWebUtil.RequestJson<RequestNewRecord>(this.Request);

                // UniqIndex packs several parameter indexes as digits in base SqlTranArgCap; 0
                // turns the check off, so Pars[0] cannot be requested alone.
                if (Request.UniqIndex != 0)
                {
                    int uindex = Request.UniqIndex;
                    do
                    {
                        // Least significant digit first: with a cap of 10, UniqIndex 21 checks
                        // Pars[1] and then Pars[2], and 10 checks Pars[0] and then Pars[1].
                        int i = uindex % SqlTranArgCap;
                        uindex /= SqlTranArgCap;

                        int index = Request.Pars[i].Type; //参数类型
                        string pv = Request.Pars[i].Value; //参数值
                        // Type indexes the parallel tables ParamEmpty, SqlDataTypes and
                        // ParamValue; a value judged empty skips its probe.
                        if (!TWebUtil.ParamEmpty[index](pv))
                        {
                            string uniqsql = "select 1 from " + SqlName(Request.TableName) +
                                             " where " + SqlName(Request.Pars[i].Name) +
                                             "=@value and " + Request.UniqCond;
                            // UniqCond follows "and" verbatim, so it must be a complete condition
                            // or the probe fails with a SQL error.
                            var msg = ApCon.ExecuteSclarMySqlPar(uniqsql,
                                new MySqlParameter("@value", TWebUtil.SqlDataTypes[index]) { Value = TWebUtil.ParamValue[index](pv) });
                            if (msg != null)
                            {
                                // A duplicate is answered as Ok with a text message, not an error
                                // status, and nothing is inserted.
                                return Ok(string.Format("已存在该数据项: {0}({1})", Request.Pars[i].Name.ToUpper0(), pv));
                            }
                        }
                    } while (uindex != 0);
                }

                // ExecPar -1 stands for all parameters.
                int par = Request.ExecPar == -1 ? Request.Pars.Length : Request.ExecPar;
                MySqlParameter[] pars = null;
                StringBuilder sql = null;
                StringBuilder par_names = null;

                Array.ForEach(Request.Pars, p => SqlName(p.Name));
                // Fills pars, the column text in sql and the placeholder text in par_names through
                // ref arguments.
                TWebUtil.SetInsertUpdatePars(Request.Pars, 0x30, par, 0, ref pars, ref sql, ref par_names);

                // Each insert goes in at position 0, so they appear in reverse, giving "insert
                // into T (columns)values(names)".
                sql.Insert(0, " (");
                sql.Insert(0, SqlName(Request.TableName));
                sql.Insert(0, "insert into ");
                sql.Append(")values(");
                sql.Append(par_names.ToString());
                sql.Append(')');

                long kv = 0;
                int ins = 0;
                ApCon.ExecuteNonQuery(sql.ToString(), ref kv, ref ins, pars);

                // ExecAfter 0 means no hook; otherwise it indexes SqlExecAfter, and the hook
                // receives the new id cast to uint.
                if (Request.ExecAfter != 0)
                {
                    TWebUtil.SqlExecAfter[Request.ExecAfter](ApCon, Request.Pars, Request.ExecPar, SqlTranType.Insert, (uint)kv);
                }
                
                // The log text is "记录" followed by the new id and ActInfo in parentheses.
                TWebUtil.UploadOplog(ApCon, Request.UserId, Request.UserType, Request.ActForm, (byte)ActFormType.Insert, string.Format("记录{0}({1})", kv, Request.ActInfo));

                return Ok(JSON.Serialize(kv, ApContext.DefOptions));
            }
            catch (Exception ee)
            {
                return ExceptionMessage(ee);
            }
        }

        /// <summary>
        /// 更新记录：
        /// 会自动写入log日志。
        /// JSON   : 
        /// (可选){"UniqIndex": 不能重复的字段序号}
        /// (可选){"UniqCond": 不能重复的附加条件参数 }
        /// (可选){"ExecAfter": 执行指定的「后处理」}
        ///        {"ExecPar":  执行指定的后处理「参数个数」}
        ///        {"TableName": 目标表名},
        ///        {"Field": 记录序号的字段名，缺省为 id},
        ///        {"Id":   记录序号},
        ///        {"Pars":[{参数},{参数},{参数},……]}
        /// </summary>
        /// <returns></returns>
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> UpdateRecord3()
        {
            try
            {
                RequestUpdateRecord Request = await TWebUtil.RequestJson<RequestUpdateRecord>(this.Request);

                // Uses the same digit packing of UniqIndex as NewRecord3.
                if (Request.UniqIndex != 0)
                {
                    int uindex = Request.UniqIndex;
                    do
                    {
                        int i = uindex % SqlTranArgCap;
                        uindex /= SqlTranArgCap;

                        int index = Request.Pars[i].Type; //参数类型
                        string pv = Request.Pars[i].Value; //参数值
                        
                        if (!TWebUtil.ParamEmpty[index](pv))
                        {
                            // id<>@id keeps the record being updated from counting as its own
                            // duplicate; this exclusion uses the id column even when Field names
                            // another column.
                            string uniqsql = "select 1 from " + SqlName(Request.TableName) +
                                             " where " + SqlName(Request.Pars[i].Name) +
                                             "=@value and id<>@id and " + Request.UniqCond;
                            var msg = ApCon.ExecuteSclarMySqlPar(uniqsql,
                                new MySqlParameter("@value", TWebUtil.SqlDataTypes[index]) { Value = TWebUtil.ParamValue[index](pv) },
                                new MySqlParameter("id", MySqlDbType.UInt32) { Value = Request.Id });
                            if (msg != null)
                            {
                                return Ok(string.Format("已存在该数据项: {0}({1})", Request.Pars[i].Name.ToUpper0(), pv));
                            }
                        }
                    } while (uindex != 0);
                }

                int par = Request.ExecPar == -1 ? Request.Pars.Length : Request.ExecPar;
                MySqlParameter[] pars = null;
                StringBuilder sql = null;

                Array.ForEach(Request.Pars, p => SqlName(p.Name));
                // Mode 0x31 and no placeholder list; sql holds the assignment text.
                TWebUtil.SetInsertUpdatePars(Request.Pars, 0x31, par, 0, ref pars, ref sql);

                // Inserted in reverse at position 0, giving "update T set assignments".
                sql.Insert(0, " set ");
                sql.Insert(0, SqlName(Request.TableName));
                sql.Insert(0, "update ");
                sql.Append(" where ");
                // A null Field falls back to id; Id is written into the text as a number, not
                // bound.
                sql.Append(Request.Field == null ? "id" : SqlName(Request.Field));
                sql.Append('=');
                sql.Append(Request.Id);

                // Cond is appended with no separator, so it needs its own leading space and
                // connector, such as " and state=1".
                if (Request.Cond != null)
                    sql.Append(Request.Cond);

                long kv = 0;
                int upd = 0;
                bool suc = ApCon.ExecuteNonQuery(sql.ToString(), ref kv, ref upd, pars);
                if (Request.ExecAfter != 0)
                {
                    // The hook receives Request.Id rather than kv.
                    TWebUtil.SqlExecAfter[Request.ExecAfter](ApCon, Request.Pars, Request.ExecPar, SqlTranType.Update, Request.Id);
                }
              
                TWebUtil.UploadOplog(ApCon, Request.UserId, Request.UserType, Request.ActForm, (byte)ActFormType.Update, string.Format("记录{0}({1})", Request.Id, Request.ActInfo));
                
                // Returns the affected row count, which is 0 when no row matched; the hook and log
                // above run whatever the count.
                return Ok(JSON.Serialize(upd, ApContext.DefOptions));
            }
            catch (Exception ee)
            {
                return ExceptionMessage(ee);
            }
        }

    }
}
