/*
 * Connects to a SQL Server instance and either drops the named catalog or runs a script file split
 * into batches, optionally creating the catalog first and switching to it. GetOptions decides the
 * mode purely from the argument count and the positions of -create, -drop and -quiet. The success
 * of each statement is combined into one flag. The finally block then reports success or, unless
 * quiet, throws an ApplicationException when the flag is false.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using Ralsalia.Common.Exceptions;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Tools.Database
{
    [DevTool("Database", "Run specificed SQL command vs EvteTo Mirage database")]
    public class RunSqlScript
    {
        public static void Main(string[] args)
        {
            bool create;
            bool drop;
            string databaseServer;
            string databaseCatalog;
            string commandPath;
            bool quiet;
            if (!GetOptions(args, out create, out drop, out databaseServer, out databaseCatalog, out commandPath,
                out quiet))
            {
                return;
            }

            // For create and drop, a null catalog is passed instead of the name. When creating,
            // the catalog does not exist yet, and SQL Server refuses to drop a database the
            // connection is using.
            string connectionString = ServerStorageSessionFactoryProvider.GetMsSqlServerConnectionString(databaseServer,
                create || drop ? null : databaseCatalog);

            if (!quiet)
            {
                Console.WriteLine("Server: " + databaseServer);
                Console.WriteLine("Command path: " + commandPath);
                Console.WriteLine("Catalog: " + databaseCatalog);
                Console.WriteLine("Create={0}", create);
                Console.WriteLine("Drop={0}", drop);
                Console.WriteLine("Connection String: " + connectionString);
            }

            var connection = new SqlConnection(connectionString);

            StreamReader commandScript = null;
            if (commandPath != null)
            {
                commandScript = File.OpenText(commandPath);
            }

            bool executeSuccessfully = false;
            try
            {
                SqlUtils.OpenSqlConnection(connection);
                // Reaching this line means the connection opened. An exception from
                // OpenSqlConnection leaves the flag false, so the finally block reports failure.
                executeSuccessfully = true;

                if (drop)
                {
                    var cmdDrop = new StringBuilder("DROP DATABASE ");
                    cmdDrop.Append(QuoteIdentifier(databaseCatalog));
                    executeSuccessfully = SqlUtils.ExecuteNonQuery(connection, cmdDrop, quiet);
                }
                else
                {
                    if (create)
                    {
                        var cmdCreate = new StringBuilder("CREATE DATABASE ");
                        cmdCreate.Append(QuoteIdentifier(databaseCatalog));
                        executeSuccessfully = SqlUtils.ExecuteNonQuery(connection, cmdCreate, quiet);

                        // USE switches the open connection to the new catalog, so the script's
                        // batches run inside it rather than in the login's default database.
                        cmdCreate = new StringBuilder("USE ");
                        cmdCreate.Append(QuoteIdentifier(databaseCatalog));
                        executeSuccessfully &= SqlUtils.ExecuteNonQuery(connection, cmdCreate, quiet);
                    }

                    while (!commandScript.EndOfStream)
                    {
                        var cmd = new StringBuilder();
                        string line = commandScript.ReadLine();
                        // Lines are gathered until one that equals GO, ignoring case but not
                        // surrounding spaces, because GO is a client-side separator that SQL
                        // Server itself would reject. A file with a CREATE TABLE line, a GO line
                        // and an INSERT line runs as two batches.
                        while (line != null && !string.Equals("GO", line, StringComparison.CurrentCultureIgnoreCase))
                        {
                            cmd.AppendLine(line);
                            line = commandScript.ReadLine();
                        }

                        // &= keeps an earlier failure from being masked by a later successful
                        // batch.
                        executeSuccessfully &= SqlUtils.ExecuteNonQuery(connection, cmd, quiet);
                    }
                }
            }
            catch (Exception ex)
            {
                // Non-fatal exceptions are swallowed here, and the outcome is left to the flag in
                // the finally block.
                if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }
            }
            finally
            {
                connection.Close();

                if (executeSuccessfully)
                {
                    Console.WriteLine("Command script run successfully");
                }
                else
                {
                    // In quiet mode a failure produces no message and no exception.
                    if (!quiet)
                    {
                        throw new ApplicationException("Command script failed");
                    }
                }
            }
        }

        private static string QuoteIdentifier(string name)
        {
            // Wraps the name in brackets and doubles any closing bracket, so my]db becomes
            // [my]]db] and null becomes [].
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        private static bool GetOptions(string[] args, out bool create, out bool drop, out string databaseServer, out string databaseCatalog, out string commandPath, out bool quiet)
        {
            quiet = false;
            // Argument layouts: 3 is server, catalog, then a script or -drop; 4 adds -create or
            // -quiet after a script, or -quiet after -drop; 5 is script, -create, -quiet in that
            // order.
            if (args.Length == 4 && "-quiet".Equals(args[args.Length - 1], StringComparison.OrdinalIgnoreCase))
            {
                quiet = true;
            }

            if (args.Length == 5 && "-quiet".Equals(args[args.Length - 1], StringComparison.OrdinalIgnoreCase))
            {
                quiet = true;
            }

            create = false;
            if (args.Length == 4 && "-create".Equals(args[args.Length - 1], StringComparison.OrdinalIgnoreCase))
            {
                create = true;
            }

            // For srv db setup.sql -create -quiet, length 5 puts -create at index 3 and -quiet at
            // index 4, which sets both create and quiet.
            if (args.Length == 5 && "-create".Equals(args[args.Length - 2], StringComparison.OrdinalIgnoreCase))
            {
                create = true;
            }

            drop = false;
            if (args.Length == 3 && "-drop".Equals(args[args.Length - 1], StringComparison.OrdinalIgnoreCase))
            {
                drop = true;
            }

            if (args.Length == 4 && "-drop".Equals(args[args.Length - 2], StringComparison.OrdinalIgnoreCase))
            {
                drop = true;
            }

            if ((args.Length != 3) && (args.Length != 4) && (args.Length != 5))
            {
                Console.WriteLine("Usage: {0} <db server> <db catalog> <command file> [-create] [-quiet]", typeof(RunSqlScript).Name);
                Console.WriteLine("Usage: {0} <db server> <db catalog> [-drop] [-quiet]", typeof(RunSqlScript).Name);
                databaseServer = null;
                databaseCatalog = null;
                commandPath = null;
                return false;
            }

            databaseServer = args[0];
            databaseCatalog = args[1];
            // Drop mode leaves commandPath null, so Main opens no script file.
            commandPath = drop ? null : args[2];

            return true;
        }
    }
}
