// Stand-in for ServiceStack.OrmLite.Sqlite: the SQLite dialect, over Microsoft.Data.Sqlite.
using System;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;

namespace ServiceStack.OrmLite
{
    public interface IOrmLiteDialectProvider
    {
        IDbConnection OpenConnection(string filePath);
    }

    public static class SqliteDialect
    {
        public static IOrmLiteDialectProvider Provider { get; } = new SqliteOrmLiteDialectProvider();
    }

    public class SqliteOrmLiteDialectProvider : IOrmLiteDialectProvider
    {
        /// <summary>
        /// On .NET Framework the native library is loaded from runtimes/win-{x86|x64|arm64}/native
        /// beside this assembly (the build puts it there), so the provider's e_sqlite3 finds it
        /// in any host process; .NET finds it from the package's runtime assets.
        /// </summary>
        static SqliteOrmLiteDialectProvider()
        {
            if (RuntimeInformation.FrameworkDescription.StartsWith(".NET Framework"))
            {
                var architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
                LoadLibrary(Path.Combine(Path.GetDirectoryName(typeof(SqliteOrmLiteDialectProvider).Assembly.Location),
                    "runtimes", "win-" + architecture, "native", "e_sqlite3.dll"));
            }
            SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);

        /// <summary>
        /// The add-in writes the file while the progress window reads it: WAL lets the reader and
        /// the writer work at once, and a busy connection waits up to the timeout.
        /// </summary>
        public IDbConnection OpenConnection(string filePath)
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = filePath,
                DefaultTimeout = 30
            };
            var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA busy_timeout = 30000; PRAGMA journal_mode = WAL;";
                command.ExecuteNonQuery();
            }
            return connection;
        }
    }
}
