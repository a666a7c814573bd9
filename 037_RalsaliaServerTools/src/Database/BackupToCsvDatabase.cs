/*
 * Restores a SQL Server backup into a newly named database and then exports that restored
 * database, all from a four-argument command line. Main checks the arguments through GetOptions,
 * echoes them, and calls BackupToCsvDb. BackupToCsvDb passes the database name returned by
 * RestoreDatabase.RestoreDb on to ExportDatabase.ExportDb. Any exception from either step is
 * caught and printed, so it never leaves Main.
 */
using System;

namespace Ralsalia.Server.Tools.Database
{
    [ DevTool("Database", "Export MSSQL database into .csv file") ]
    public class BackupToCsvDatabase
    {
        #region Public Methods

        public static void Main( string[] args )
        {
            string databaseServer;
            string databaseCatalog;
            string backupFilename;
            string restoreFolder;

            // GetOptions prints the usage line and returns false unless there are exactly four
            // arguments, and Main then returns without touching the database.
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
                BackupToCsvDb( databaseServer, databaseCatalog, backupFilename, restoreFolder );
            }
            catch( Exception e )
            {
                Console.WriteLine( "Unhandled exception when trying to export database!" );
                Console.WriteLine( e );
                Console.WriteLine();
            }
        }

        #endregion

        #region Private Methods

        private static void BackupToCsvDb( string databaseServer, string databaseCatalog, string backupFilename, string restoreFolder )
        {
            // The export has to use the name returned here, not databaseCatalog; RestoreDb uses
            // the catalog argument only as the logical file name inside the backup.
            string restoreDbCatalog = RestoreDatabase.RestoreDb( databaseServer, databaseCatalog, backupFilename, restoreFolder );
            ExportDatabase.ExportDb( databaseServer, restoreDbCatalog, null );
        }

        private static bool GetOptions( string[] args, out string databaseServer, out string databaseCatalog, out string backupFilename, out string restoreFolder )
        {
            if( args.Length != 4 )
            {
                Console.WriteLine( "Usage: {0} <database-server> <original-database-catalog> <backup-file-name> <restore-folder>", typeof( BackupToCsvDatabase ).Name );

                // Every out parameter must be assigned on each path before returning, so the
                // failure path sets all four to null.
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
