namespace AmsServer
{
    /// <summary>
    /// Builds a select or an update: Where and AndIfNeeded add a condition ("where" for the first,
    /// "and" after it) and skip an empty one.
    /// </summary>
    public class SqlBuilder
    {
        /// <summary>The head of the statement that records an upload's progress; a select of table, user id and progress follows.</summary>
        public static string SqlUpdateId = "replace into upload_progress (tablename, userid, progress) select ";

        string select, table, set, where;

        public SqlBuilder Select(string fields) { select = fields ?? "*"; return this; }

        public SqlBuilder From(string table) { this.table = table; return this; }

        public SqlBuilder Update(string table) { set = ""; return From(table); }

        public SqlBuilder Set(string assignments) { set = assignments; return this; }

        public SqlBuilder Where(string cond)
        {
            if (!string.IsNullOrWhiteSpace(cond))
                where = (where == null ? " where " : where + " and ") + cond;
            return this;
        }

        public SqlBuilder AndIfNeeded(string cond) => Where(cond);

        public string Insert(string table) => "insert into " + table;

        public void ReInit() => select = table = set = where = null;

        public override string ToString() =>
            set != null ? "update " + table + " set " + set + where : "select " + select + " from " + table + where;
    }
}
