// The procedures of NonQuery and UploadFile (TableController.IdsAndUpload.cs): their handler tables, looked up by position, and
// the code maker of IdFromName.
using System;
using System.Collections.Specialized;
using MySql.Data.MySqlClient;
using TLibs;
using TWebApi;

namespace AmsServer.Procs
{
    /// <summary>A NonQuery parameter: a RequestParam, so the ExecAfter handlers take it.</summary>
    public class RequestDBParameter : RequestParam
    {
    }

    public static class ProcTable
    {
        /// <summary>The ExecAfter handlers of HandlerTables.ExecAfters, for NonQuery's parameters.</summary>
        public static readonly Action<TConnection, RequestDBParameter[], int, SqlTranType, uint>[] ExecAfterFuncs =
            Array.ConvertAll(HandlerTables.ExecAfters, f => new Action<TConnection, RequestDBParameter[], int, SqlTranType, uint>(
                (connection, pars, count, tranType, id) => f(connection, pars, (short)count, tranType, id)));

        public static Func<TConnection, string, NameValueCollection, string>[] UploadFuncs => HandlerTables.UploadFuncs;
    }

    public static class File
    {
        /// <summary>The branch of a name: its first letter, upper-cased.</summary>
        public static string Branch(string name) => name.Substring(0, 1).ToUpperInvariant();

        /// <summary>The next code of a branch in a table: the branch and the highest number after it plus one, in 4 digits.</summary>
        public static string Code(TConnection connection, string table, string branch)
        {
            object last = connection.ExecScalar("SELECT MAX(Code) FROM " + table + " WHERE Code LIKE @Branch", new MySqlParameter("@Branch", branch + "%"));
            int number = last == null ? 0 : int.Parse(last.ToString().Substring(branch.Length));
            return branch + (number + 1).ToString("D4");
        }
    }
}
