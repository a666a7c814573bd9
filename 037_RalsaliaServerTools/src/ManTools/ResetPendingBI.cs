/*
 * Command-line database tool that connects to a given SQL Server catalog and runs a set of
 * statements inside one explicit transaction. The statements set reference CVD machine versions to
 * 1.0, clear pending base images, delete pending app-layer rows, and mark open assignments and
 * tasks as ended. Main checks for two arguments and calls ResetPendingBi, which builds the
 * connection and routes output through an OutputWriter. SetPendingBIToNull then issues the
 * statements in order and reports each affected-row count. Exit codes are 0 on success, 1 on any
 * caught failure and 2 on wrong usage.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using Ralsalia.Common.Exceptions;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Tools.Database;

namespace Ralsalia.Server.Tools.ManTools
{
    /// <summary>
    /// Resets pending BIs
    /// </summary>
    [PublicTool("Database", "Reset all pending BIs, assignments and tasks")]
    public class ResetPendingBI
    {
        /// <summary>
        /// These values are returned as the process exit code by Main.
        /// </summary>
        private const int ExitCodeSuccess = 0;
        private const int ExitCodeFailure = 1;
        private const int ExitCodeUsage = 2;

        /// <summary>
        /// The main entry point of the tool.
        /// </summary>
        /// <param name="args">Program command line args.</param>
        public static int Main(string[] args)
        {
            // Exactly two arguments are required: the database server and the catalog name.
            if (args.Length != 2)
            {
                PrintUsage();
                return ExitCodeUsage;
            }

            string sqlDataSource = args[0];
            string initialCatluge = args[1];
            // Null is passed as the output, so OutputWriter chooses the destination.
            return ResetPendingBi(sqlDataSource, initialCatluge, null);
        }

        /// <summary>
        /// Resets pending base images and canceled assignments and tasks in an offline server.
        /// </summary>
        /// <param name="dbServer">The database server machine.</param>
        /// <param name="dbCatalog">The database name.</param>
        /// <param name="output">The destination stream for the tool output.</param>
        public static int ResetPendingBi(string dbServer, string dbCatalog, TextWriter output)
        {
            using (OutputWriter outputWriter = new OutputWriter(output))
            {
                // This handler catches failures in building the connection string or opening the
                // connection. It also catches fatal exceptions rethrown by SetPendingBIToNull, and
                // turns all of them into exit code 1.
                try
                {
                    string connString = ServerStorageSessionFactoryProvider.GetMsSqlServerConnectionString(dbServer, dbCatalog);
                    using (SqlConnection connection = new SqlConnection(connString))
                    {
                        SqlUtils.OpenSqlConnection(connection);
                        return SetPendingBIToNull(connection, outputWriter);
                    }
                }
                catch (Exception e)
                {
                    outputWriter.WriteLine("Unexpected exception: {0}", e);
                    return ExitCodeFailure;
                }
            }
        }
        
        private static int SetPendingBIToNull(SqlConnection connection, OutputWriter outputWriter)
        {
            // we use a raw int because we don't want a dependency with Server AssignmentStatus
            string cancelAssignmentScript = String.Format(
                "UPDATE [Assignment] SET EndTime = CURRENT_TIMESTAMP , STATUS = {0} " +
                " WHERE " +
                " EndTime IS NULL",
                7); // Canceled
            // Closes every unfinished task row whose Name equals the literal 6. It stamps EndTime,
            // copies the total column into Progress and sets Status to 'Done'.
            string cancelTaskScript = String.Format(
                "UPDATE [TaskInfo] SET EndTime = CURRENT_TIMESTAMP , Progress = total, Status = 'Done' " +
                " WHERE " +
                " Name = {0} and EndTime IS NULL", 6);
            try
            {
                // All statements run on the same connection, so they form one transaction that
                // only becomes durable when COMMIT executes at the end.
                ExecuteQuery("BEGIN TRANSACTION", connection);
                // Only reference rows whose version is not already 1.0 are touched, so the printed
                // count is the number actually changed; a second run reports 0 for this step.
                outputWriter.WriteLine("{0} Reference CVDs were updated with default machine version.", ExecuteQuery("UPDATE [Pvd] set [MachineVersionMajor] = 1, [MachineVersionMinor] = 0 WHERE [Reference] = 1 " + "AND ([MachineVersionMajor] != 1 OR [MachineVersionMinor] != 0)", connection));

                outputWriter.WriteLine("{0} CVDs were updated with null Pending Base Image.",
                        ExecuteQuery("UPDATE [Pvd] set [PendingBaseImageId] = null " +
                                    "WHERE [PendingBaseImageId] IS NOT NULL", connection));

                // These rows are deleted, not updated; the printed count is the number of
                // Cvd_BaseImage rows with LayerStatus 1 removed.
                outputWriter.WriteLine("{0} CVDs were updated with null Pending App Layers.", 
                                       ExecuteQuery("DELETE FROM [Cvd_BaseImage] WHERE [LayerStatus] = 1", connection));
  
                outputWriter.WriteLine("{0} Assignments were updated with state cancelled.",
                        ExecuteQuery(cancelAssignmentScript, connection));

                outputWriter.WriteLine("{0} Tasks were updated with state finished.",
                        ExecuteQuery(cancelTaskScript, connection));

                ExecuteQuery("COMMIT", connection);
                return ExitCodeSuccess;
            }
            catch (Exception e)
            {
                // Fatal exceptions propagate to ResetPendingBi. Anything else is reported together
                // with the exception and yields exit code 1.
                if (ExceptionUtils.IsExceptionFatal(e)) throw;
                outputWriter.WriteLine(
                        "Reset Pending Base Image failed. Exception {0}", e);
                return ExitCodeFailure;
            }
        }

        private static int ExecuteQuery(string sql, SqlConnection connection)
        {
            SqlCommand command = SqlUtils.CreateSqlCommand(connection, sql);
            // Returns the number of rows affected, which the caller prints; for the BEGIN
            // TRANSACTION and COMMIT statements the value is ignored.
            return command.ExecuteNonQuery();
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} <db-server> <db-catalog>", typeof(ResetPendingBI).Name);
        }
    }
}
