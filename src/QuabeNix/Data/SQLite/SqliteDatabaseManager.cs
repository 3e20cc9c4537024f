using Native = Microsoft.Data.Sqlite;

namespace QuabeNix.Data.SQLite
{
    /// <summary>
    /// Hands out connections to one shared SQLite connection, so that writes made while the program holds a
    /// transaction take part in it instead of waiting for it. The file is closed when the last connection is disposed.
    /// </summary>
    public sealed class SqliteDatabaseManager : DatabaseManager
    {
        readonly string _connectionString;
        Native.SqliteConnection _shared;
        int _users;

        public SqliteDatabaseManager(IDatabaseSchema schema, TargetDatabaseConfig config) : base(schema)
        {
            _connectionString = config.ConnectionString;
        }

        internal Native.SqliteTransaction Transaction { get; set; }

        public override SqliteConnection Connect()
        {
            if (_users == 0)
            {
                _shared = new Native.SqliteConnection(_connectionString);
                _shared.Open();
            }
            _users++;
            return new SqliteConnection(this, _shared);
        }

        internal void Release()
        {
            if (--_users == 0)
            {
                Transaction = null;
                _shared.Dispose();
                _shared = null;
            }
        }
    }
}
