/*
 * Runs SQL against the native connection that its SqliteDatabaseManager shares out: every
 * statement goes through CreateCommand, which binds arguments as @0, @1... after ToSqlite converts
 * them and joins the manager's open transaction. Query loads all rows into a DataTable, and the
 * other query methods take its first row. Disposing gives back this user's hold, and the manager
 * closes the shared connection after the last one.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Threading;
using QuabeNix.Diagnostics;
using Native = Microsoft.Data.Sqlite;

namespace QuabeNix.Data.SQLite
{
    /// <summary>A connection to the scan database; parameters are named @0, @1... after their position.</summary>
    public class SqliteConnection : ISqliteConnection, IDisposable
    {
        readonly SqliteDatabaseManager _manager;
        /// <summary>
        /// The manager's shared connection; this class never closes it, as the manager's Release
        /// does once the last user is gone.
        /// </summary>
        readonly Native.SqliteConnection _connection;
        bool _disposed;

        internal SqliteConnection(SqliteDatabaseManager manager, Native.SqliteConnection connection)
        {
            _manager = manager;
            _connection = connection;
            Schema = new SqliteSchema(this);
        }

        public SqliteSchema Schema { get; }

        public static void ClearAllPools() => Native.SqliteConnection.ClearAllPools();

        public DataRow[] Query(string sql, params object[] args)
        {
            using (var command = CreateCommand(sql, args))
            using (var reader = command.ExecuteReader())
            {
                var table = new DataTable();
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    // A repeated name (such as the id column of two joined tables) gets a column name of its own.
                    table.Columns.Add(table.Columns.Contains(reader.GetName(i)) ? null : reader.GetName(i), typeof(object));
                }
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
                return table.Rows.Cast<DataRow>().ToArray();
            }
        }

        [CanBeNull]
        public DataRow QueryOne(string sql, params object[] args) => Query(sql, args).FirstOrDefault();

        [CanBeNull]
        public string QueryString(string sql, params object[] args)
        {
            var row = QueryOne(sql, args);
            return row == null ? null : row[0].AsString();
        }

        /// <summary>
        /// No row gives 0; QueryBoolean likewise gives false.
        /// </summary>
        public int QueryInt(string sql, params object[] args) => QueryOne(sql, args)?[0].AsInt() ?? 0;

        public bool QueryBoolean(string sql, params object[] args) => QueryOne(sql, args)?[0].AsBool() ?? false;

        [CanBeNull]
        public T QueryId<T>(string sql, params object[] args) where T : RowId
        {
            var row = QueryOne(sql, args);
            return row == null ? null : RowId.Create<T>(row[0]);
        }

        public int Execute(string sql, params object[] args)
        {
            using (var command = CreateCommand(sql, args))
            {
                return command.ExecuteNonQuery();
            }
        }

        public void Insert(string tableName, ColumnNames columnNames, params object[] values)
        {
            var names = columnNames.Names;
            // A count mismatch fails before any SQL runs; for names Name, Size and two values the
            // statement is insert into "T" ("Name", "Size") values (@0, @1).
            if (names.Length != values.Length)
            {
                throw new ArgumentException("{0} columns but {1} values for {2}".FormatWith(names.Length, values.Length, tableName));
            }
            Execute("insert into \"{0}\" ({1}) values ({2})".FormatWith(tableName,
                names.Select(item => "\"" + item + "\"").JoinWith(", "),
                names.Select((item, i) => "@" + i).JoinWith(", ")), values);
        }

        public T InsertId<T>(string tableName, ColumnNames columnNames, params object[] values) where T : RowId
        {
            Insert(tableName, columnNames, values);
            // last_insert_rowid belongs to the shared native connection, so it gives this insert's
            // rowid while no other insert comes in between.
            return RowId.Create<T>(QueryOne("select last_insert_rowid()")[0]);
        }

        /// <summary>
        /// Stored on the manager so that CreateCommand of every connection it handed out joins this
        /// transaction.
        /// </summary>
        public Native.SqliteTransaction BeginTransaction() => _manager.Transaction = _connection.BeginTransaction();

        /// <summary>Copies the database into <paramref name="fileName"/>; a failure is logged, and the file is then missing.</summary>
        public void Backup(string fileName, CancellationToken cancel)
        {
            try
            {
                // Cancellation is checked once, before the copy starts; it is not caught below, so
                // it reaches the caller.
                cancel.ThrowIfCancellationRequested();
                var builder = new Native.SqliteConnectionStringBuilder { DataSource = fileName, Pooling = false };
                using (var destination = new Native.SqliteConnection(builder.ToString()))
                {
                    destination.Open();
                    _connection.BackupDatabase(destination);
                }
            }
            catch (Native.SqliteException e)
            {
                Log.Current.Warning(e);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // The flag keeps a second Dispose from releasing twice, which would drop the manager's
            // count and close the shared connection under other users.
            _disposed = true;
            _manager.Release();
        }

        Native.SqliteCommand CreateCommand(string sql, object[] args)
        {
            var command = _connection.CreateCommand();
            command.CommandText = sql;
            var transaction = _manager.Transaction;
            // A committed or rolled back transaction has no Connection any more, so commands then
            // run outside it instead of failing.
            command.Transaction = transaction?.Connection != null ? transaction : null;
            for (var i = 0; i < args.Length; i++)
            {
                command.Parameters.AddWithValue("@" + i, ToSqlite(args[i]));
            }
            return command;
        }

        static object ToSqlite(object value)
        {
            // Order matters: string and byte[] are enumerable too and must be matched before
            // IEnumerable, or a string would be stored as one line per character.
            switch (value)
            {
                case null:
                    return DBNull.Value;
                case Error error:
                    // An empty error is stored as NULL, any other as its encoded text.
                    return error.IsEmpty ? DBNull.Value : (object)error.EncodeAsString();
                case RowId id:
                    return id.Value;
                case Version _:
                case Enum _:
                case char _:
                    // Stored as text, so an enum column holds the member's name.
                    return value.ToString();
                case string _:
                case byte[] _:
                    return value;
                case IEnumerable items:
                    return items.Cast<object>().Select(item => item.AsString()).JoinLines();
                default:
                    // Microsoft.Data.Sqlite binds values only: any other object (a PowerShell object...) is written as its text.
                    return value is IConvertible || value.GetType().IsValueType ? value : value.ToString();
            }
        }
    }
}
