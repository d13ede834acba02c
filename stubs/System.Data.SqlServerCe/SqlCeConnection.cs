// Stand-in for SQL Server Compact 4.0's SqlCeConnection and SqlCeTransaction, over SQLite (see
// the README).
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : DbConnection
    {
        private const int SqliteCorrupt = 11;
        private const int SqliteNotADatabase = 26;

        internal SqliteConnection Inner { get; private set; }

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }

        public override string Database
        {
            get { return string.Empty; }
        }

        public override string DataSource
        {
            get { return new SqlCeConnectionStringBuilder(ConnectionString).DataSource; }
        }

        public override string ServerVersion
        {
            get { return "4.0"; }
        }

        public override ConnectionState State
        {
            get { return Inner == null ? ConnectionState.Closed : Inner.State; }
        }

        public override void Open()
        {
            // Every Open here runs SQLite's quick check over the file and throws DatabaseCorrupted
            // on damage. SqlCeConnection leaves such a full check to SqlCeEngine.Verify.
            Inner = OpenFile(new SqlCeConnectionStringBuilder(ConnectionString), true);
        }

        /// <summary>
        /// Releases the file at once: there is no connection pool.
        /// </summary>
        public override void Close()
        {
            if (Inner != null)
                Inner.Dispose();
            Inner = null;
        }

        public new SqlCeTransaction BeginTransaction()
        {
            return (SqlCeTransaction)BeginDbTransaction(IsolationLevel.Unspecified);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // Before Open, Inner is null, so this throws NullReferenceException. SqlCeConnection
            // throws InvalidOperationException for a connection that is not open.
            return new SqlCeTransaction(this, Inner.BeginTransaction(isolationLevel));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand(null, this, null);
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Opens an existing file. A file that can't be read with the given password fails with
        /// InvalidPassword; with checkIntegrity, a file that fails SQLite's quick check fails with
        /// DatabaseCorrupted.
        /// </summary>
        internal static SqliteConnection OpenFile(SqlCeConnectionStringBuilder builder, bool checkIntegrity)
        {
            if (!File.Exists(builder.DataSource))
                throw new SqlCeException(string.Format("The database file cannot be found. [ Data Source = {0} ]", builder.DataSource), SqlCeException.FileNotFound);

            var connection = new SqliteConnection(builder.ToSqlite(false));
            try
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = checkIntegrity ? "pragma quick_check" : "select count(*) from sqlite_master";
                    var result = Convert.ToString(command.ExecuteScalar());
                    if (checkIntegrity && result != "ok")
                        throw new SqlCeException("The database file may be corrupted: " + result, SqlCeException.DatabaseCorrupted);
                }
                return connection;
            }
            catch (Exception ex)
            {
                connection.Dispose();
                var sqliteException = ex as SqliteException;
                if (sqliteException != null && sqliteException.SqliteErrorCode == SqliteNotADatabase)
                    throw new SqlCeException("The specified password does not match the database password.", SqlCeException.InvalidPassword, ex);
                if (sqliteException != null && sqliteException.SqliteErrorCode == SqliteCorrupt)
                    throw new SqlCeException("The database file may be corrupted: " + ex.Message, SqlCeException.DatabaseCorrupted, ex);
                throw;
            }
        }
    }

    public class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection _connection;

        internal SqliteTransaction Inner { get; private set; }

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner)
        {
            _connection = connection;
            Inner = inner;
        }

        public new SqlCeConnection Connection
        {
            get { return _connection; }
        }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
        }

        public override IsolationLevel IsolationLevel
        {
            get { return Inner.IsolationLevel; }
        }

        public override void Commit()
        {
            Inner.Commit();
        }

        public override void Rollback()
        {
            Inner.Rollback();
        }

        /// <summary>
        /// Disposing a transaction that was not committed rolls it back.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
