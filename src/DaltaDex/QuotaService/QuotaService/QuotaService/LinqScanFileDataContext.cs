/*
 * Stores and reads rows of one SQLite table keyed by ETag and size. The constructor creates the
 * table if it is missing. Every public method opens its own connection, binds its arguments
 * through Command and closes the connection before returning, so instances share nothing but the
 * connection string. The lookup wraps its rows in a list that also implements ISingleResult, so
 * callers written against LINQ to SQL result types can enumerate it.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using Mono.Data.Sqlite;

namespace QuotaService
{
    public class qua_GetFullPathByEtagResult
    {
        public string path { get; set; }
    }

    /// <summary>
    /// The scan-file table: large files by ETag and size, with their full path and owner.
    /// An SQLite file here (Mono.Data.Sqlite); its table is created where missing.
    /// </summary>
    public class LinqScanFileDataContext : IDisposable
    {
        private const string Schema = "CREATE TABLE IF NOT EXISTS qua_ScanFile (etag TEXT NOT NULL, size INTEGER NOT NULL, path TEXT, userGuid TEXT)";

        private readonly string connectionString;

        public LinqScanFileDataContext(string connection)
        {
            connectionString = connection;
            // Running the schema here means later calls can assume the table exists; a bad
            // connection string therefore throws from the constructor.
            Execute(Schema);
        }

        private SqliteCommand Command(SqliteConnection conn, string sql, object[] args)
        {
            SqliteCommand cmd = new SqliteCommand(sql, conn);
            // Names follow position: args[0] binds @p0, args[1] binds @p1. The SQL text must use
            // exactly those names in the same order.
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, args[i]);
            return cmd;
        }

        private int Execute(string sql, params object[] args)
        {
            using (SqliteConnection conn = new SqliteConnection(connectionString))
            {
                conn.Open();
                using (SqliteCommand cmd = Command(conn, sql, args))
                    return cmd.ExecuteNonQuery();
            }
        }

        public int qua_RecordFile(string etag, long size, string path, Guid userGuid)
        {
            // The table has no key, so recording the same etag and size twice adds two rows. The
            // Guid is stored as text.
            return Execute("INSERT INTO qua_ScanFile (etag, size, path, userGuid) VALUES (@p0, @p1, @p2, @p3)", etag, size, path, userGuid.ToString());
        }

        public ISingleResult<qua_GetFullPathByEtagResult> qua_GetFullPathByEtag(string etag, long size)
        {
            ScanFileResult result = new ScanFileResult();
            using (SqliteConnection conn = new SqliteConnection(connectionString))
            {
                conn.Open();
                // Ordering by rowid keeps the order of results stable across calls on an unchanged
                // table.
                using (SqliteCommand cmd = Command(conn, "SELECT path FROM qua_ScanFile WHERE etag = @p0 AND size = @p1 ORDER BY rowid", new object[] { etag, size }))
                using (SqliteDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                        result.Add(new qua_GetFullPathByEtagResult { path = reader.IsDBNull(0) ? null : reader.GetString(0) });
            }
            // With no match, the result is an empty list, never null.
            return result;
        }

        public int qua_DeleteByEtag(string etag, long size)
        {
            // Only rows matching both etag and size are removed; the return value is the number of
            // rows deleted.
            return Execute("DELETE FROM qua_ScanFile WHERE etag = @p0 AND size = @p1", etag, size);
        }

        public int qua_Reset()
        {
            return Execute("DELETE FROM qua_ScanFile");
        }

        public void Dispose()
        {
        }

        private class ScanFileResult : List<qua_GetFullPathByEtagResult>, ISingleResult<qua_GetFullPathByEtagResult>
        {
            public object ReturnValue
            {
                // There is no stored procedure behind this result, so the value is a fixed 0.
                get { return 0; }
            }

            public void Dispose()
            {
            }
        }
    }
}
