using System.Data;
using System.IO;
using System.Web;
using TLibs;
using AmsServer.Controllers;

namespace AmsServer
{
    public static class AntiXss
    {
        /// <summary>Where the users' logins are kept.</summary>
        public class ActionLoginRepository
        {
            public readonly TConnection Repository = Utils.NewConn();
        }
    }

    /// <summary>Logins against a table of users (code wcode, MD5 password field), and password changes of the logon users.</summary>
    public class UserService
    {
        readonly TConnection repository;

        public UserService(TConnection repository)
        {
            this.repository = repository;
        }

        /// <summary>The user's row of data.TableName whose wcode is Cc and password field Pp, within Cond.</summary>
        public Result Login(TableController.RequestLoginData data)
        {
            DataSet ds = repository.QuerySql(new SqlBuilder().Select(null).From(TableController.SqlName(data.TableName))
                .Where("wcode = param(:cc) and " + TableController.SqlName(data.PpField) + " = param(:pp)").Where(TableController.LoginCond(data.Cond)).ToString(),
                "cc", data.Cc, "pp", Utils.Md2(data.Pp));
            return new Result { RecCount = ds.Tables[0].Rows.Count, DataStringResult = repository.DsToStr(ref ds) };
        }

        /// <summary>Gives the logon user of the request's credentials the password that the body holds; answers the rows changed.</summary>
        public string ChangePassword()
        {
            var request = HttpContext.Current.Request;
            string user = new Creds(System.Net.Http.Headers.AuthenticationHeaderValue.Parse(request.Headers["Authorization"])).Name;
            string pass = new StreamReader(request.InputStream).ReadToEnd();
            return repository.ExecNonQuery("update mssuser set mssPasswd = param(:p) where mssUser = param(:u)", "p", pass, "u", user);
        }
    }
}
