using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text;
using TLibs;
using TWebApi;

namespace AmsServer
{
    /// <summary>The body of the query routes and of the routes that take a few named values.</summary>
    public class RequestSql
    {
        public string Sql, Memtable, OtherFields, Condition, Select, Value, Pp, Pp3;
        public RequestParam[] Pars;
        public bool Analyzer;
        public int idCheckedBy, idApprovedBy, idPreparedBy;
    }

    public class SqlParams
    {
        public string TableName;
        public RequestParam[] Pars;
    }

    public class RequestToUpdateField
    {
        public byte[] Sql;
        public RequestParam[] Pars;
    }

    public class RequestToModule
    {
        public string Module, Condition;
    }

    /// <summary>The routes that take it read nothing from it.</summary>
    public class RequestUpdateTime
    {
    }

    public class Result
    {
        public int RecCount;
        public string DataStringResult;
    }

    /// <summary>A query's result: its table's name, field names and rows, and the time the query took.</summary>
    public class DataSetToJson
    {
        public string Table;
        public string[] Fields;
        public List<string[]> Rows;
        public double CalConnection;
    }

    /// <summary>The request's Basic credentials; Id is the user's mssId ("" for an unknown user).</summary>
    public class Creds
    {
        public readonly string Name, Pass;

        public Creds(AuthenticationHeaderValue auth)
        {
            if (auth?.Scheme == "Basic" && auth.Parameter != null)
            {
                string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Parameter)).Split(new[] { ':' }, 2);
                Name = pair[0];
                Pass = pair.Length > 1 ? pair[1] : null;
            }
        }

        public string Id => Convert.ToString(new TConnection().ExecScalar("select mssId from mssuser where mssUser = @u",
            new MySql.Data.MySqlClient.MySqlParameter("u", Name)));
    }
}
