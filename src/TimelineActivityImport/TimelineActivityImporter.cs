/*
 * Copies timeline activities from a source database file into a target one on a background task.
 * Import reads both database versions and checks that each is supported. It then backs up the
 * target file and runs the script for the source version inside one target transaction, committed
 * only after every action finishes. Each action gets a factory for opening its own source
 * connections. Progress goes to the supplied log.
 */
using System.Data.SqlServerCe;
using System.Threading;
using System.Threading.Tasks;
using JalreTor.DatabaseRepair;
using JalreTor.Infrastructure;
using JalreTor.Infrastructure.DataAccess;
using JalreTor.Log;

namespace JalreTor.TimelineActivityImport
{
    public class TimelineActivityImporter
    {
        private readonly string _sourceDatabasePath;

        private readonly string _targetDatabasePath;

        private readonly ILog _log;

        public TimelineActivityImporter(string sourceDatabasePath, string targetDatabasePath, ILog log)
        {
            _sourceDatabasePath = sourceDatabasePath;
            _targetDatabasePath = targetDatabasePath;
            _log = log;
        }

        public Task ImportAsync(CancellationToken cancellationToken)
        {
            // Passing the token to StartNew means a cancellation before the task starts, or a
            // cancellation exception for this token thrown inside, ends the task as canceled.
            return Task.Factory.StartNew(() => Import(cancellationToken), cancellationToken);
        }

        private void Import(CancellationToken cancellationToken)
        {
            _log.Add("Starting timeline activity import from '{0}' to '{1}'", _sourceDatabasePath, _targetDatabasePath);

            int sourceDatabaseVersion;
            // This connection is closed once the version is read; the script actions later open
            // their own source connections.
            using (var sourceConnection = OpenConnection(_sourceDatabasePath))
            {
                cancellationToken.ThrowIfCancellationRequested();

                sourceDatabaseVersion = GetDatabaseVersion(sourceConnection);
            }

            _log.Add("Source database version: " + sourceDatabaseVersion);

            // Throws for an unsupported version before the target is opened; the script below is
            // built lazily and enumerated only at the Each call.
            ImportScriptFactory.AssertDatabaseVersion(sourceDatabaseVersion, _log);

            var script = ImportScriptFactory.GetScript(sourceDatabaseVersion, _log);

            cancellationToken.ThrowIfCancellationRequested();

            using (var targetConnection = OpenConnection(_targetDatabasePath))
            {
                var targetDatabaseVersion = GetDatabaseVersion(targetConnection);
                _log.Add("Target database version: " + targetDatabaseVersion);
                ImportScriptFactory.AssertDatabaseVersion(targetDatabaseVersion, _log);

                cancellationToken.ThrowIfCancellationRequested();

                // The backup is made before the transaction starts and before any write to the
                // target.
                CreateDatabaseBackup(_targetDatabasePath);

                using (var targetTransaction = targetConnection.BeginTransaction())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // If any action throws, Commit is skipped and disposing the uncommitted
                    // transaction rolls back its work.
                    script.Each(s => s.Execute(() => OpenConnection(_sourceDatabasePath), targetTransaction, cancellationToken));

                    targetTransaction.Commit();
                }
            }

            _log.Add("Timeline activity import completed successfully");
        }

        /// <summary>
        /// Copies the database into a Temp folder beside it, creating the folder if needed; the
        /// name is the target file name plus .bak, passed through
        /// PathGenerator.GetNextFreeFilePath, and File.Copy throws if that file already exists.
        /// </summary>
        private void CreateDatabaseBackup(string databasePath)
        {
            var databaseDirectory = System.IO.Path.GetDirectoryName(databasePath);
            var backupDirectory = System.IO.Path.Combine(databaseDirectory, "Temp");
            if (!System.IO.Directory.Exists(backupDirectory))
                System.IO.Directory.CreateDirectory(backupDirectory);

            var backupFilePath = PathGenerator.GetNextFreeFilePath(
                System.IO.Path.Combine(backupDirectory, System.IO.Path.GetFileName(_targetDatabasePath) + ".bak"));

            _log.Add("Creating target database backup from '{0}' to '{1}'", databasePath, backupFilePath);

            System.IO.File.Copy(databasePath, backupFilePath);
        }

        /// <summary>
        /// The version is the highest DatabaseVersionId in the DatabaseVersion table.
        /// </summary>
        private static int GetDatabaseVersion(SqlCeConnection connection)
        {
            return connection.ExecuteScalar<int>("select max(DatabaseVersionId) from DatabaseVersion");
        }

        /// <summary>
        /// Opens a SQL Server Compact connection; if Open fails, the connection is disposed before
        /// rethrowing, so callers only get open connections, which they must dispose.
        /// </summary>
        private SqlCeConnection OpenConnection(string databasePath)
        {
            var connectionStringBuilder = new SqlCeConnectionStringBuilder
            {
                DataSource = databasePath,
                MaxDatabaseSize = 4000
            };

            var connection = new SqlCeConnection(connectionStringBuilder.ConnectionString);
            try { connection.Open(); }
            catch { connection.Dispose(); throw; }

            return connection;
        }
    }
}
