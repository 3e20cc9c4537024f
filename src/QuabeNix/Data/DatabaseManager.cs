using System.IO;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;

namespace QuabeNix
{
    /// <summary>The database the program works on, set once by <see cref="Initialize"/>.</summary>
    public abstract class DatabaseManager
    {
        protected DatabaseManager(IDatabaseSchema schema)
        {
            FileName = Path.GetFullPath(schema.FileName);
        }

        public static DatabaseManager Current { get; private set; }

        public string FileName { get; }

        public string DirectoryName => Path.GetDirectoryName(FileName);

        public abstract SqliteConnection Connect();

        /// <summary>Sets <see cref="Current"/>; the file is not opened here, as it may still be compressed.</summary>
        public static void Initialize(IDatabaseSchema schema, TargetDatabaseConfig config)
        {
            Current = new SqliteDatabaseManager(schema, config);
        }
    }
}
