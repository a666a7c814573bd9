/*
 * Restores a .bak file into a new, uniquely named database on a server and returns that name,
 * either when run as a command or when called by other tools. RestoreDb builds a connection string
 * with no catalog and opens it with retries. It then builds a RESTORE DATABASE statement that
 * moves the data and log files into restoreFolder, and runs it through
 * ExportDbUtils.ExecuteNonQuery, which throws on failure. Main handles four arguments the same way
 * as the backup-to-CSV tool and prints any exception.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Tools.Database
{
    [ DevTool("Database", "Restore MSSQL database from the .bak file")]
    public class RestoreDatabase
    {
        #region Public Methods

        public static void Main( string[] args )
        {
            string databaseServer;
            string databaseCatalog;
            string backupFilename;
            string restoreFolder;

            // Main returns without connecting unless there are exactly four arguments.
            if ( !GetOptions( args, out databaseServer, out databaseCatalog, out backupFilename, out restoreFolder ) )
            {
                return;
            }

            try
            {
                Console.WriteLine( "Database-server: {0}", databaseServer );
                Console.WriteLine( "Database-catalog: {0}", databaseCatalog );
                Console.WriteLine( "Backup-filename: {0}", backupFilename );
                Console.WriteLine( "Restore-folder: {0}", restoreFolder );
                RestoreDb( databaseServer, databaseCatalog, backupFilename, restoreFolder );
            }
            catch( Exception e )
            {
                Console.WriteLine( "Unhandled exception when trying to export database!" );
                Console.WriteLine( e );
                Console.WriteLine();
            }
        }

        public static string RestoreDb( string databaseServer, string databaseCatalog, string backupFilename, string restoreFolder )
        {
            // The catalog is null because the restore runs server-wide and the target database
            // does not exist yet.
            string connectionString = ServerStorageSessionFactoryProvider.GetMsSqlServerConnectionString( databaseServer, null );

            using( SqlConnection sqlConnection = new SqlConnection( connectionString ) )
            {
                ExportDbUtils.OpenConnectionWithRetries( sqlConnection );

                try
                {
                    // The binary form of the current UTC time serves as a per-run stamp. It names
                    // both the database and its files, so repeated restores into one folder do not
                    // collide.
                    string restoreTime = DateTime.UtcNow.ToBinary().ToString();
                    string restoredCatalog = string.Format( "RestoredMirageDB_{0}", restoreTime );
                    // The catalog argument is the logical data file name in the backup, with
                    // "_log" added for the log file. FILE = 1 picks the first backup set, and
                    // STATS = 10 reports progress every ten percent. For example, catalog
                    // MirageDB, folder C:\Restore and stamp 123 give MOVE N'MirageDB' TO
                    // N'C:\Restore\RestoredMirageDB_123.mdf' and MOVE N'MirageDB_log' TO
                    // N'C:\Restore\RestoredMirageDB_123_1.LDF'. The bracketed database name holds
                    // only the fixed prefix and digits.
                    string restoreDb = string.Format( "RESTORE DATABASE [{3}] FROM  DISK = N'{0}' WITH  FILE = 1,  MOVE N'{1}' TO N'{2}\\RestoredMirageDB_{4}.mdf',  MOVE N'{1}_log' TO N'{2}\\RestoredMirageDB_{4}_1.LDF',  NOUNLOAD,  STATS = 10", EscapeLiteral( backupFilename ), EscapeLiteral( databaseCatalog ), EscapeLiteral( restoreFolder ), restoredCatalog, restoreTime );

                    Console.WriteLine();
                    Console.WriteLine( "Running command:" );
                    Console.WriteLine( restoreDb );
                    ExportDbUtils.ExecuteNonQuery( sqlConnection, new StringBuilder( restoreDb ) );
                    return restoredCatalog;
                }
                finally
                {
                    // The finally block closes the connection even when the restore throws, and
                    // the exception still reaches the caller.
                    sqlConnection.Close();
                }
            }
        }

        #endregion

        #region Private Methods

        private static string EscapeLiteral( string s )
        {
            // Single quotes are doubled so the value stays inside an N'...' literal, so O'Brien
            // becomes O''Brien. Null stays null, and string.Format renders it as empty text.
            return s == null ? null : s.Replace( "'", "''" );
        }

        private static bool GetOptions( string[] args, out string databaseServer, out string databaseCatalog, out string backupFilename, out string restoreFolder )
        {
            if( args.Length != 4 )
            {
                Console.WriteLine( "Usage: {0} <database-server> <original-database-catalog> <backup-file-name> <restore-folder>", typeof( RestoreDatabase ).Name );

                backupFilename = null;
                databaseServer = null;
                databaseCatalog = null;
                restoreFolder = null;
                return false;
            }

            databaseServer = args[ 0 ];
            databaseCatalog = args[ 1 ];
            backupFilename = args[ 2 ];
            restoreFolder = args[ 3 ];
            
            return true;
        }

        #endregion
    }
}
