/*
 * Rebuilds a SQL Server Compact database by copying its data into a fresh template file of the
 * same schema version, then swaps the rebuilt file in place of the original. Repair drives the
 * whole run. It first tries an engine-level repair into a side file if the database will not open.
 * It then reads the schema version and takes the matching action list from RepairScriptFactory.
 * All actions run in one transaction on a copy of the template, and the result is optionally
 * re-encrypted. Every working file lives in a "Temp" folder beside the database, and the original
 * is kept there as a ".bak" file.
 */
#region

using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using JalreTor.Infrastructure;
using JalreTor.Infrastructure.DataAccess;
using JalreTor.Log;

#endregion

namespace JalreTor.DatabaseRepair
{
    public class DatabaseRepairer
    {
        /// <summary>
        /// Full path of the database to repair; it is also the final location of the rebuilt file.
        /// </summary>
        private readonly string _databasePath;
        private readonly ILog _log;
        /// <summary>
        /// Password of the source database; null means the source opens without one and the rebuilt
        /// file is left unencrypted.
        /// </summary>
        private readonly string _password;

        public DatabaseRepairer( string databasePath, ILog log, string password )
        {
            _databasePath = databasePath;
            _log = log;
            _password = password;
        }

        /// <summary>
        /// Passing the token to StartNew means the work never starts if cancellation is already
        /// requested; later checks inside Repair throw OperationCanceledException, which faults or
        /// cancels the returned task.
        /// </summary>
        public Task RepairAsync( CancellationToken cancellationToken )
        {
            return Task.Factory.StartNew( () => Repair( cancellationToken ), cancellationToken );
        }

        private void Repair( CancellationToken cancellationToken )
        {
            // For a database at D:\Data\x.sdf, this gives D:\Data\Temp, and the rebuilt file is
            // named from D:\Data\Temp\x.sdf.repaired.
            string tempDir = Path.Combine( Path.GetDirectoryName( _databasePath ), "Temp" );
            string tempDatabasePath = PathGenerator.GetNextFreeFilePath( Path.Combine( tempDir, Path.GetFileName( _databasePath ) + ".repaired" ) );

            string damagedFileTempPath = null;

            try
            {
                _log.Add( "Starting database repair: {0}", _databasePath );

                if ( !Directory.Exists( tempDir ) ) Directory.CreateDirectory( tempDir );

                // Returns null when the original opens normally; otherwise it returns the path of
                // a recovered copy, which becomes the source for the rest of the run.
                damagedFileTempPath = RepairFileIfCorrupted( _databasePath, tempDir );

                using ( SqlCeConnection srcConnection = OpenConnection( damagedFileTempPath ?? _databasePath, _password ) )
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The version decides both the action list and the template file, so both
                    // files share one schema; an unsupported version throws here before anything
                    // is copied.
                    int databaseVersion = GetDatabaseVersion( srcConnection );
                    _log.Add( "Database version: " + databaseVersion );

                    cancellationToken.ThrowIfCancellationRequested();

                    IEnumerable<IRepairScriptAction> repairScript = RepairScriptFactory.GetScript( databaseVersion, _log );

                    // The template is read from the DatabaseTemplates folder next to the entry
                    // executable; version 21, for example, maps to CyveTor21.sdf.
                    string templateDbPath = Path.Combine( Path.GetDirectoryName( Assembly.GetEntryAssembly().Location ), "DatabaseTemplates", String.Format( "CyveTor{0}.sdf", databaseVersion ) );
                    _log.Add( "Copying database template from '{0}' to '{1}'", templateDbPath, tempDatabasePath );
                    // File.Copy does not overwrite, so this throws if the target already exists.
                    File.Copy( templateDbPath, tempDatabasePath );

                    cancellationToken.ThrowIfCancellationRequested();

                    // The template copy opens without a password; encryption is applied only after
                    // the data is in place.
                    using ( SqlCeConnection dstConnection = OpenConnection( tempDatabasePath ) )
                    using ( SqlCeTransaction dstTransaction = dstConnection.BeginTransaction() )
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Every action shares one destination transaction, so a failing or
                        // cancelled action leaves nothing committed; disposing the uncommitted
                        // transaction rolls it back.
                        repairScript.Each( s => s.Execute( srcConnection, dstTransaction, cancellationToken ) );

                        dstTransaction.Commit();
                    }
                }

                // This is the last cancellation point; once the file moves begin they run to
                // completion or throw.
                cancellationToken.ThrowIfCancellationRequested();

                string oldDbDestPath = PathGenerator.GetNextFreeFilePath( Path.Combine( tempDir, Path.GetFileName( _databasePath ) + ".bak" ) );

                if ( _password != null )
                {
                    EncryptWithPassword( tempDatabasePath, tempDir, _password );

                    _log.Add( "Encrypting repaired database '{0}'", tempDatabasePath );
                }

                // The original must be moved aside first, because File.Move will not replace an
                // existing file at _databasePath.
                _log.Add( "Moving old database from '{0}' to '{1}'", _databasePath, oldDbDestPath );
                File.Move( _databasePath, oldDbDestPath );

                _log.Add( "Moving repaired database from '{0}' to '{1}'", tempDatabasePath, _databasePath );
                File.Move( tempDatabasePath, _databasePath );

                _log.Add( "Database repair completed successfully" );
            }
            finally
            {
                // After a successful swap the temp file no longer exists, so this runs only on
                // failure; the file-repaired copy is deleted either way.
                if ( File.Exists( tempDatabasePath ) )
                {
                    _log.Add( "Deleting temporary database" );
                    File.Delete( tempDatabasePath );
                }

                if ( damagedFileTempPath != null )
                    File.Delete( damagedFileTempPath );
            }
        }

        /// <summary>
        /// Compacting into a new file is how the password is added: the unencrypted file is
        /// compacted into a password-protected copy, deleted, and that copy is renamed back to
        /// tempDatabasePath, so callers keep using the same path.
        /// </summary>
        public void EncryptWithPassword( string tempDatabasePath, string tempDir, string password )
        {
            string encryptedDatabasePath = PathGenerator.GetNextFreeFilePath( Path.Combine( tempDir, Path.GetFileName( _databasePath ) + ".password" ) );

            using ( var sqlCeEngine = new SqlCeEngine( CreateConnectionString( tempDatabasePath ) ) )
                sqlCeEngine.Compact( CreateConnectionString( encryptedDatabasePath, password ) );

            File.Delete( tempDatabasePath );

            File.Move( encryptedDatabasePath, tempDatabasePath );
        }

        /// <summary>
        /// Any exception from a plain open, including one from a password-protected file opened
        /// without its password, counts as corruption here and leads to an engine repair that
        /// recovers corrupted rows into a ".filerepaired" copy, whose path is returned.
        /// </summary>
        private string RepairFileIfCorrupted( string databasePath, string tempDirectory )
        {
            _log.Add( "Checking for file corruption." );

            try
            {
                // The open is attempted without the password.
                SqlCeConnection connection = OpenConnection( databasePath );
                connection.Close();
                connection.Dispose();

                _log.Add( "File not corrupted." );
                return null;
            }
            catch ( Exception ex )
            {
                _log.Add( ex.ToString() );

                _log.Add( "File appears to be corrupted. Repairing..." );

                string outputPath = PathGenerator.GetNextFreeFilePath( Path.Combine( tempDirectory, Path.GetFileName( _databasePath ) + ".filerepaired" ) );

                using ( var sqlCeEngine = new SqlCeEngine( CreateConnectionString( databasePath, _password ) ) )
                    sqlCeEngine.Repair( CreateConnectionString( outputPath, _password ), RepairOption.RecoverCorruptedRows );

                _log.Add( "Repaired file without errors" );

                return outputPath;
            }
        }

        /// <summary>
        /// Takes the highest DatabaseVersionId, so a table holding several version rows reports the
        /// latest one.
        /// </summary>
        private static int GetDatabaseVersion( SqlCeConnection connection )
        {
            return connection.ExecuteScalar<int>( "select max(DatabaseVersionId) from DatabaseVersion" );
        }

        /// <summary>
        /// The caller owns and must dispose the returned connection; if Open fails, the connection
        /// is disposed here before the exception is rethrown.
        /// </summary>
        private SqlCeConnection OpenConnection( string databasePath, string password = null )
        {
            var connection = new SqlCeConnection( CreateConnectionString( databasePath, password ) );
            _log.Add( "Opening database '{0}'", databasePath );
            try { connection.Open(); }
            catch { connection.Dispose(); throw; }

            return connection;
        }

        private string CreateConnectionString( string databasePath, string password = null )
        {
            // Every connection and engine call in this class uses the same 4000 MB size limit, so
            // the source, template and output files are all opened with matching settings.
            var builder = new SqlCeConnectionStringBuilder
                          {
                              DataSource = databasePath,
                              MaxDatabaseSize = 4000
                          };

            if ( password != null )
                builder.Password = password;

            return builder.ConnectionString;
        }
    }
}
