// Stand-in for SQL Server Compact 4.0's SqlCeEngine and RepairOption, over SQLite (see the
// README): Compact and Repair copy the whole database into a new file.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Only RecoverCorruptedRows is defined here. SQL Server Compact's RepairOption also has
    /// DeleteCorruptedRows, RecoverAllPossibleRows and RecoverAllOrFail.
    /// </summary>
    public enum RepairOption
    {
        RecoverCorruptedRows = 1
    }

    /// <summary>
    /// Only Compact and Repair are given here, while SqlCeEngine also offers CreateDatabase,
    /// Shrink, Verify and Upgrade.
    /// </summary>
    public class SqlCeEngine : IDisposable
    {
        private const int SqliteCorrupt = 11;

        private readonly string _connectionString;

        public SqlCeEngine(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Writes a copy of the database (tables, rows, indexes) into a new file, encrypted with
        /// the destination's password when it has one.
        /// </summary>
        public void Compact(string destinationConnectionString)
        {
            // A null or empty destination does not compact the file in place here, as it does in
            // SqlCeEngine. The copy always goes to the destination's Data Source.
            Copy(destinationConnectionString, false);
        }

        /// <summary>
        /// Like Compact, from a damaged file: the rows on damaged pages are lost, the rows that can
        /// still be read are kept.
        /// </summary>
        public void Repair(string destinationConnectionString, RepairOption options)
        {
            // The options argument is ignored, so every repair here keeps the rows that can be
            // read. SqlCeEngine instead acts on the option passed.
            Copy(destinationConnectionString, true);
        }

        /// <summary>
        /// Holds nothing between calls: each call opens and closes its own connections.
        /// </summary>
        public void Dispose()
        {
        }

        private void Copy(string destinationConnectionString, bool recoverCorruptedRows)
        {
            using (SqliteConnection source = SqlCeConnection.OpenFile(new SqlCeConnectionStringBuilder(_connectionString), !recoverCorruptedRows))
            using (var destination = new SqliteConnection(new SqlCeConnectionStringBuilder(destinationConnectionString).ToSqlite(true)))
            {
                destination.Open();
                using (SqliteTransaction transaction = destination.BeginTransaction())
                {
                    // Tables come before the indexes on them; SQLite's own objects are made anew.
                    var schema = Read(source, "select type, name, sql from sqlite_master where sql is not null and name not like 'sqlite_%' order by type = 'index'").ToList();
                    foreach (object[] entry in schema)
                    {
                        Execute(destination, transaction, (string)entry[2]);
                        if ((string)entry[0] == "table")
                            CopyRows(source, destination, transaction, (string)entry[1], recoverCorruptedRows);
                    }
                    transaction.Commit();
                }
            }
        }

        private static void CopyRows(SqliteConnection source, SqliteConnection destination, SqliteTransaction transaction, string table, bool recoverCorruptedRows)
        {
            using (SqliteCommand insert = destination.CreateCommand())
            {
                insert.Transaction = transaction;
                long? lastRowId = long.MinValue;
                while (lastRowId != null)
                {
                    try
                    {
                        using (SqliteCommand select = source.CreateCommand())
                        {
                            select.CommandText = string.Format("select rowid, * from [{0}] where rowid > @last order by rowid", table);
                            select.Parameters.AddWithValue("@last", lastRowId.Value);
                            using (SqliteDataReader reader = select.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    Insert(insert, table, reader);
                                    lastRowId = reader.GetInt64(0);
                                }
                            }
                        }
                        lastRowId = null;
                    }
                    catch (SqliteException ex) when (recoverCorruptedRows && ex.SqliteErrorCode == SqliteCorrupt)
                    {
                        lastRowId = FindReadableRowId(source, table, lastRowId.Value);
                    }
                }
            }
        }

        private static void Insert(SqliteCommand insert, string table, SqliteDataReader reader)
        {
            if (insert.Parameters.Count == 0)
            {
                var names = Enumerable.Range(1, reader.FieldCount - 1).Select(i => "@p" + i).ToArray();
                insert.CommandText = string.Format("insert into [{0}] values ({1})", table, string.Join(", ", names));
                foreach (string name in names)
                    insert.Parameters.Add(new SqliteParameter { ParameterName = name });
            }

            for (int i = 1; i < reader.FieldCount; i++)
                insert.Parameters[i - 1].Value = reader.GetValue(i);
            insert.ExecuteNonQuery();
        }

        /// <summary>
        /// The smallest rowid after lastRowId from which a scan no longer meets the damaged pages,
        /// or null when no scan past them can be read.
        /// </summary>
        private static long? FindReadableRowId(SqliteConnection source, string table, long lastRowId)
        {
            long unreadable = lastRowId;
            long step = 1;
            long readable;
            while (true)
            {
                if (step <= 0 || lastRowId > long.MaxValue - step)
                    return null;
                readable = lastRowId + step;
                if (CanScanFrom(source, table, readable))
                    break;
                unreadable = readable;
                step *= 2;
            }

            while (readable - unreadable > 1)
            {
                long middle = unreadable + (readable - unreadable) / 2;
                if (CanScanFrom(source, table, middle))
                    readable = middle;
                else
                    unreadable = middle;
            }
            return readable;
        }

        private static bool CanScanFrom(SqliteConnection source, string table, long rowId)
        {
            try
            {
                using (SqliteCommand command = source.CreateCommand())
                {
                    command.CommandText = string.Format("select rowid from [{0}] where rowid > @rowId order by rowid limit 1", table);
                    command.Parameters.AddWithValue("@rowId", rowId);
                    command.ExecuteScalar();
                }
                return true;
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == SqliteCorrupt)
            {
                return false;
            }
        }

        private static IEnumerable<object[]> Read(SqliteConnection connection, string sql)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        yield return values;
                    }
                }
            }
        }

        private static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
    }
}
