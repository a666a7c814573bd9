/*
 * Replaces a SQL Server database with the contents of a .bak file, both as a console tool and as a
 * reusable helper. Main reads four arguments, asks for confirmation, and calls RestoreDb only on
 * "y" or "Y". RestoreDbInPlace performs the same operation for other code and returns a boolean.
 * RestoreDb runs four statements in order: force single-user mode, drop, restore with the data and
 * log files moved into newLocation, and return to multi-user mode.
 */
using System;
using System.Data.SqlClient;
using System.Text;

using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Tools.ManTools;

namespace Ralsalia.Server.Tools.Database
{
    [DevTool("Database", "Restore MSSQL database from the .bak file overriding local EvteTo Mirage database")]
    public class RestoreDatabaseInPlace
    {
        public static void Main(string[] args)
        {
            string backupFilename, databaseServer, databaseCatalog, newLocation;
            // GetOptions prints usage and returns false when fewer than four arguments are given,
            // so nothing is restored.
            if (!GetOptions(args, out databaseServer, out databaseCatalog, out backupFilename, out newLocation))
            {
                return;
            }

            try
            {
                Console.WriteLine(@"Database-server: {0}", databaseServer);
                Console.WriteLine(@"Database-catalog: {0}", databaseCatalog);
                Console.WriteLine(@"Backup-filename: {0}", backupFilename);
                Console.Write(@"Caution! your DB {0} will be dropped and replace. Do you really want to proceed? (Y/N) ", databaseCatalog);

                // ReadLine returns null at end of input. The null check plus the case-insensitive
                // comparison accept only "y" or "Y"; any other answer, including "yes", exits
                // without changes.
                var userResponse = Console.ReadLine();
                if (!string.IsNullOrEmpty(userResponse) && userResponse.Equals("y", StringComparison.OrdinalIgnoreCase))
                {
                    RestoreDb(databaseServer, databaseCatalog, backupFilename, newLocation);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(@"Unhandled exception when trying to export database!");
                Console.WriteLine(ex);
                Console.WriteLine();
            }
        }

        /// <summary>
		/// Restore (overwrite) a database in place from a database snapshot (.bak).
		/// The DB will effectively be dropped and re-created by SQL Server.
		/// </summary>
		/// <param name="databaseServer">The SQL Server hosting the database.</param>
		/// <param name="databaseCatalog">The SQL Server DB catalog-name which will be restored.</param>
		/// <param name="backupFilename">The full path of the .bak database-snapshot file.</param>
		/// <param name="newLocation">The new location for the restored DB</param>
		/// <returns>True upon successful restoring. False otherwise.</returns>
		public static Boolean RestoreDbInPlace(String databaseServer, String databaseCatalog, string backupFilename, String newLocation)
		{
			// Exceptions are reported as message and stack trace and turned into false instead of
			// propagating.
			try
			{
				RestoreDb(databaseServer, databaseCatalog, backupFilename, newLocation);
				return true;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);
			}
			return false;
		}

	    private static void RestoreDb(string databaseServer, string databaseCatalog, string backupFilename, string newLocation)
	    {
	        // No catalog is requested for this connection; the database being restored is dropped
	        // and re-created while it stays open.
	        var msSqlServerConnectionString = ServerStorageSessionFactoryProvider.GetMsSqlServerConnectionString(databaseServer, null);

	        using(var sqlConnection = new SqlConnection(msSqlServerConnectionString))
	        {
                // The connection is opened through ExportDbUtils.OpenConnectionWithRetries rather
                // than SqlUtils.OpenSqlConnection.
                ExportDbUtils.OpenConnectionWithRetries(sqlConnection);

                try
                {
                    // SINGLE_USER WITH ROLLBACK IMMEDIATE rolls back and disconnects other
                    // sessions so the DROP is not blocked. This statement and the DROP are both
                    // guarded by IF EXISTS, so a database that does not exist yet is not an error.
                    ExecuteCommand(sqlConnection,
                        String.Format(
                            @"IF EXISTS(SELECT name FROM master..sysdatabases WHERE name = N'{0}') ALTER DATABASE [{1}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE",
                            EscapeSqlLiteral(databaseCatalog), EscapeSqlIdentifier(databaseCatalog)));

                    ExecuteCommand(sqlConnection,
                        String.Format(@"IF EXISTS(SELECT name FROM master..sysdatabases WHERE name = N'{0}') DROP DATABASE [{1}]", EscapeSqlLiteral(databaseCatalog), EscapeSqlIdentifier(databaseCatalog)));

                    // Slots: {0} is the backup path, {1} the database identifier, {2} newLocation,
                    // and {3} the catalog, used as the logical file name. The verbatim string
                    // keeps a doubled backslash, so catalog MirageDB with location D:\Data moves
                    // to 'D:\Data\\MirageDB.mdf'. The backup's logical names must be the catalog
                    // name and the catalog name plus _log. FILE = 1 picks the first backup set,
                    // and STATS = 10 reports progress every 10 percent.
                    ExecuteCommand(sqlConnection,
                        String.Format(@"RESTORE DATABASE [{1}] FROM  DISK = N'{0}' WITH  FILE = 1,  NOUNLOAD,  STATS = 10, MOVE '{3}' TO '{2}\\{3}.mdf', MOVE '{3}_log' TO '{2}\\{3}_log.ldf'", EscapeSqlLiteral(backupFilename), EscapeSqlIdentifier(databaseCatalog), EscapeSqlLiteral(newLocation), EscapeSqlLiteral(databaseCatalog)));

                    // Multi-user mode is restored only if every earlier step succeeded; an
                    // exception skips the remaining statements.
                    ExecuteCommand(sqlConnection,
                        String.Format(@"ALTER DATABASE [{0}] SET MULTI_USER", EscapeSqlIdentifier(databaseCatalog)));
                }
                finally
                {
                    sqlConnection.Close();
                }
	        }
	    }

	    /// <summary>
	    /// Doubles single quotes for use inside quoted literals, for example O'Brien becomes
	    /// O''Brien. Null is returned unchanged.
	    /// </summary>
	    private static string EscapeSqlLiteral(string value)
	    {
	        return value == null ? null : value.Replace("'", "''");
	    }

	    /// <summary>
	    /// Doubles closing brackets for use inside [...] identifiers, for example a]b becomes
	    /// [a]]b].
	    /// </summary>
	    private static string EscapeSqlIdentifier(string value)
	    {
	        return value == null ? null : value.Replace("]", "]]");
	    }

	    /// <summary>
	    /// Echoes each statement to the console before running it, so the output shows the step
	    /// where a failure happened.
	    /// </summary>
	    private static void ExecuteCommand(SqlConnection sqlConnection, String sqlCommand)
        {
            String s = sqlCommand;
            Console.WriteLine();
            Console.WriteLine(@"Running command:");
            Console.WriteLine(s);

            ExportDbUtils.ExecuteNonQuery(sqlConnection, new StringBuilder(s));
        }

        /// <summary>
        /// Only the first four arguments are read, and extra ones are ignored. On too few arguments
        /// every out value is null and the result is false.
        /// </summary>
        private static bool GetOptions(string[] args, out string databaseServer, out string databaseCatalog, out string backupFilename, out string newLocation)
        {
            if (args.Length < 4)
            {
                Console.WriteLine(@"Usage: {0} <database-server> <original-database-catalog> <backup-file-name> <new-location>", 
		            typeof (RestoreDatabaseInPlace).Name);

                backupFilename = null;
                databaseServer = null;
                databaseCatalog = null;
                newLocation = null;
                return false;
            }

            databaseServer = args[0];
            databaseCatalog = args[1];
            backupFilename = args[2];
            newLocation = args[3];
            return true;
        }
    }
}
