// Stand-in for small parts of the maker's TLibs library (not to be had) that the TableController files call:
// parameters, zlib text, search readers, the operations log's events and the delete hooks.
using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;
using TWebApi;

namespace TLibs
{
    public static class TDb
    {
        public static MySqlParameter C(string name, object value) => new MySqlParameter(name, value);
    }

    public static class TZlib
    {
        public static string UnzipToString(byte[] data) => data.ZDecompress(0, -1);
    }

    public static class TDbHelper
    {
        /// <summary>A reader of a search; @limit in its text takes 1, the one row that a search answers.</summary>
        public static MySqlDataReader SearchDataReader(TConnection connection, string sql, MySqlParameter[] pars) =>
            connection.ExecuteReader(sql, pars.Append(new MySqlParameter("@limit", 1)).ToArray());

        public static void ReadAll(MySqlDataReader reader, List<string[]> rows)
        {
            while (reader.Read())
            {
                var row = new string[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                    row[i] = reader.GetValue(i).ToString();
                rows.Add(row);
            }
        }
    }

    /// <summary>The events that the operations log (oplog.ActType) keeps.</summary>
    public enum TEvent : byte
    {
        DataDel = 3,
    }

    public static class TrafficLogic
    {
        public enum TableOpHook { None }

        public enum DelExecAfter { None }

        public enum StationForm : byte { }

        public static class Operator
        {
            public enum Type : byte { }
        }

        /// <summary>No hook is known beyond None: the table is empty, so any other index throws.</summary>
        public static class TableOpHooks
        {
            public static readonly Action<TConnection, long>[] Dels = { };
        }

        /// <summary>No handler is known beyond None: the table is empty, so any other index throws.</summary>
        public static class DelExecAfters
        {
            public static readonly Action<TConnection, Tuple<string, MySqlDbType, object>[], int, SqlTranType, long>[] Sqls = { };
        }
    }
}
