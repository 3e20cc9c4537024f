using Microsoft.Data.Sqlite;

namespace QuabeNix.Data
{
    /// <summary>How the scan database is opened: the file of its schema, without pooling so that it can be compressed after use.</summary>
    public sealed class TargetDatabaseConfig
    {
        public TargetDatabaseConfig(IDatabaseSchema schema)
        {
            ConnectionString = new SqliteConnectionStringBuilder { DataSource = schema.FileName, Pooling = false }.ToString();
        }

        public string ConnectionString { get; }
    }
}
