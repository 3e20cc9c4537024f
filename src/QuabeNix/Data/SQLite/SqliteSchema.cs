/*
 * Builds the database's tables and indexes with if not exists statements through the connection,
 * quoting every table, column and index name with Quote. CreateTable reports by TableExists
 * whether the table is there afterwards, whether created now or before.
 */
using System.Linq;

namespace QuabeNix.Data.SQLite
{
    /// <summary>Creates the tables and indexes that the scanners write to; each may already exist.</summary>
    public sealed class SqliteSchema
    {
        readonly SqliteConnection _connection;

        internal SqliteSchema(SqliteConnection connection)
        {
            _connection = connection;
        }

        /// <param name="idColumnName">An integer primary key column, or null for none.</param>
        public bool CreateTable(string tableName, string idColumnName, params string[] columnNames)
        {
            var columns = columnNames.Select(Quote);
            if (idColumnName != null)
            {
                // The id column comes first, as integer primary key, which SQLite makes the alias
                // of the rowid.
                columns = new[] { Quote(idColumnName) + " integer primary key" }.Concat(columns);
            }
            _connection.Execute("create table if not exists {0} ({1})".FormatWith(Quote(tableName), columns.JoinWith(", ")));
            return TableExists(tableName);
        }

        public bool CreateTable(string tableName, ColumnNames columnNames, params string[] moreColumnNames) =>
            CreateTable(tableName, null, columnNames.Names.Concat(moreColumnNames).ToArray());

        public void CreateIndex(string tableName, params string[] columnNames) => CreateIndex("IX", "index", tableName, columnNames);

        public void CreateUniqueIndex(string tableName, params string[] columnNames) => CreateIndex("UX", "unique index", tableName, columnNames);

        /// <summary>
        /// Matches the name regardless of case, as SQLite table names do.
        /// </summary>
        public bool TableExists(string tableName) =>
            _connection.QueryBoolean("select 1 from sqlite_master where type = 'table' and name = @0 collate nocase", tableName);

        void CreateIndex(string prefix, string kind, string tableName, string[] columnNames)
        {
            // Index names join a prefix, the table and the columns: IX on Files with Name, Size
            // gives IX_Files_Name_Size.
            var name = Quote(prefix + "_" + tableName + "_" + columnNames.JoinWith("_"));
            _connection.Execute("create {0} if not exists {1} on {2} ({3})".FormatWith(kind, name, Quote(tableName), columnNames.Select(Quote).JoinWith(", ")));
        }

        /// <summary>
        /// Double quotes inside a name are doubled, so a"b becomes "a""b".
        /// </summary>
        static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    }
}
