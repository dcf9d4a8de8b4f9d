/*
 * Opens SQLite connections for a caller-given relative path under the app-data folder, with true
 * storing DateTime values as ticks.
 */
using HeadExtension.Core;
using SQLite;
using System;

namespace RemoteApp.Forms.Droid.Services
{
    public class SqliteConnectionFactory : ISqliteConnectionFactory
    {
        public SQLiteConnection GetConnection(string databasePath)
        {
            return new SQLiteConnection(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), databasePath), true);
        }
    }
}
