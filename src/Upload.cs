using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using Jil;
using MySql.Data.MySqlClient;
using TLibs;

namespace AmsServer
{
    /// <summary>How an uploaded file becomes rows of its table; the setting "Upload/&lt;table&gt;" names it.</summary>
    public enum Reading { NOTHING_AFFECTED, BIO, BIO_FILM, FILM, CES, ORDER_SCHEDULE, SCHEDULE_CONSTRUCTION }

    /// <summary>A table's columns (in order) and their types.</summary>
    public class DynamicSchema : Dictionary<string, string>
    {
        public string Table;

        public static DynamicSchema Of(string table)
        {
            var schema = new DynamicSchema { Table = table };
            foreach (DataRow r in Utils.NewConn().QuerySql("select column_name, data_type from information_schema.columns" +
                " where table_schema = database() and table_name = param(:t) order by ordinal_position", "t", table).Tables[0].Rows)
                schema[r[0].DB2s()] = r[1].DB2s();
            return schema;
        }
    }

    /// <summary>The table an upload goes to, its reading, and the rows stored.</summary>
    public class DataSchema
    {
        public DynamicSchema Columns;
        public Reading FilterType;
        /// <summary>The table keeps files (it has a filename column).</summary>
        public bool IsUploadSchema;
        public int Rows;

        public static DataSchema Load(DynamicSchema columns, uint id)
        {
            Enum.TryParse(TAppRegistry.Read("Upload", columns.Table), out Reading reading);
            return new DataSchema { Columns = columns, FilterType = reading, IsUploadSchema = columns.ContainsKey("filename") };
        }
    }

    /// <summary>Reads an uploaded file (or the table) into rows and stores them in the table's first columns.</summary>
    public class Chart
    {
        public DataSchema TableSchema;

        public static Chart Load(DataSchema schema) => new Chart { TableSchema = schema };

        static DataSet Rows(IEnumerable<object[]> rows)
        {
            var table = new DataTable();
            foreach (var row in rows)
            {
                while (table.Columns.Count < row.Length)
                    table.Columns.Add("c" + table.Columns.Count, typeof(object));
                table.Rows.Add(row);
            }
            var ds = new DataSet();
            ds.Tables.Add(table);
            return ds;
        }

        static IEnumerable<object[]> Lines(string path, char separator) =>
            File.ReadAllLines(path).Where(l => l.Trim() != "").Select(l => l.TrimEnd('\r').Split(separator).Cast<object>().ToArray());

        /// <summary>Tab separated lines of an attendance terminal.</summary>
        public DataSet IsBio(string path) => Rows(Lines(path, '\t'));

        /// <summary>The terminal's lines, each for the record id.</summary>
        public DataSet IsBioFilm(DynamicSchema schema, uint id, string path) =>
            Rows(Lines(path, '\t').Select(l => new object[] { id }.Concat(l).ToArray()));

        /// <summary>One row: the file's name and bytes.</summary>
        public DataSet IsFilm(string path) => Rows(new[] { new object[] { Path.GetFileName(path), File.ReadAllBytes(path) } });

        /// <summary>Comma separated lines.</summary>
        public DataSet IsCes(string path) => Rows(Lines(path, ','));

        /// <summary>The table's own rows in the order of its first column.</summary>
        public DataSet IsOrderScheduleTable() => Utils.NewConn().QuerySql("select * from " + TableSchema.Columns.Table + " order by 1");

        /// <summary>A row for each day of this month.</summary>
        public DataSet IsScheduleConstruction()
        {
            var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            return Rows(Enumerable.Range(0, DateTime.DaysInMonth(first.Year, first.Month)).Select(i => new object[] { first.AddDays(i) }));
        }

        /// <summary>Stores (replaces by key) each row in the table's first columns.</summary>
        public void ExtractDataStoreDB(DataSet ds)
        {
            var conn = Utils.NewConn();
            foreach (DataRow row in ds.Tables[0].Rows)
                conn.ExecSql("replace into " + TableSchema.Columns.Table + " (" + string.Join(", ", TableSchema.Columns.Keys.Take(row.ItemArray.Length)) +
                    ") values (" + string.Join(", ", row.ItemArray.Select((_, i) => "@p" + i)) + ")",
                    row.ItemArray.Select((value, i) => new MySqlParameter("@p" + i, value)).ToArray());
            TableSchema.Rows = ds.Tables[0].Rows.Count;
        }
    }

    /// <summary>The stored upload (the latest file of its length in ~/upload/file, where UploadFile stores it) and the answer about it.</summary>
    public class UploadResult
    {
        public string UpdatedFilePath;
        public long Size;
        public DataSchema Schema;

        public static UploadResult Load(DataSchema schema, long length) => new UploadResult
        {
            Schema = schema, Size = length,
            UpdatedFilePath = new DirectoryInfo(Path.Combine(HostingEnvironment.ApplicationPhysicalPath, "upload/file")).GetFiles()
                .Where(f => f.Length == length).OrderByDescending(f => f.LastWriteTime).First().FullName
        };

        /// <summary>"file ^ size", and " ^ rows stored" with withRows.</summary>
        public string ToToken(bool withRows = false) => Path.GetFileName(UpdatedFilePath) + " ^ " + Size + (withRows ? " ^ " + Schema.Rows : "");
    }

    /// <summary>The progress of a user's upload, kept by user name.</summary>
    public class UploadProgress
    {
        public static readonly ConcurrentDictionary<string, UploadProgress> Current = new ConcurrentDictionary<string, UploadProgress>();

        public string FileName, ServerFound, Schema, ServerDate, ServerTime;
        public int NumBytesRead;
        public long ClientFileSize;

        /// <summary>Stamps the server's date and time; answers the progress as JSON.</summary>
        public string SaveInProg()
        {
            ServerDate = Utils.Date();
            ServerTime = Utils.Time();
            return JSON.Serialize(this);
        }

        /// <summary>Takes the client's file size from the query (size=); answers redo (nothing read), inprogress or done.</summary>
        public string MarkProgress(Uri uri)
        {
            string size = HttpUtility.ParseQueryString(uri.Query)["size"];
            if (size != null)
                ClientFileSize = long.Parse(size);
            return NumBytesRead == 0 ? "redo" : NumBytesRead < ClientFileSize ? "inprogress" : "done";
        }
    }
}
