/*
 * Declares how callers obtain a SQLite connection for a database path.
 */
using SQLite;

namespace HeadExtension.Core
{
    public interface ISqliteConnectionFactory
    {
        SQLiteConnection GetConnection(string databasePath);
    }
}
