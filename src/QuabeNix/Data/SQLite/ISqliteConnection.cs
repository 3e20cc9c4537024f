/*
 * Runs a SQL statement with arguments and returns one value of the named type: text, integer or
 * boolean.
 */
namespace QuabeNix.Data.SQLite
{
    public interface ISqliteConnection
    {
        string QueryString(string sql, params object[] args);
        int QueryInt(string sql, params object[] args);
        bool QueryBoolean(string sql, params object[] args);
    }
}
