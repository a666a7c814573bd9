/*
 * Runs one of three SQL steps around a database upgrade, chosen by the first command-line argument
 * and applied to the given server and catalog. -sendStopMessages sets the systemVersion config
 * value and queues a StartZombieMode message for every server node marked up, all in one
 * transaction. -closeOtherConnections first polls for up to about 20 seconds for the up-node count
 * to reach zero. If nodes are still up, it then forces single-user mode before returning to
 * multi-user mode. -setMultiUserMode only restores multi-user mode, and all paths share
 * RunDbQuery.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;
using Ralsalia.Common.Events;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Tools.Database;

namespace Ralsalia.Server.Tools.Installation
{
    public class PreDatabaseUpgrade
    {
        private const string UpgradeVersion = "0.0.0.0";

        /// <summary>
        /// Exit code 2 means a wrong argument count or an unknown command. Otherwise the result of
        /// RunDbQuery is returned: 0 on success, 1 on failure.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                PrintUsage();
                return 2;
            }
            var dbServer = args[1];
            var dbCatalog = args[2];
            var toolCommand = args[0];

            return ExecuteDbCommand(dbServer, dbCatalog, toolCommand);
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: -sendStopMessages <db-server> <db-catalog>");
            Console.WriteLine("Usage: -closeOtherConnections    <db-server> <db-catalog>");
            Console.WriteLine("Usage: -setMultiUserMode    <db-server> <db-catalog>");
        }

        private static string BuildZombieModeMessages()
        {
            // One row is inserted per ServerNode with Up=1, addressed to that node's Id, with no
            // serialized payload.
            return
                String.Format(@"INSERT INTO [MessageQueue] ([Destination], [MessageType], [SerializedData])
						SELECT s.Id, {0}, NULL
							FROM ServerNode as s
							WHERE Up=1", (int)MessageType.StartZombieMode);

        }
        private static string ForciblyCloseStillOpenedConnections(string dbCatalog)
        {
            // The IF makes the forced switch conditional: when no node is up, the ALTER is
            // skipped. Otherwise ROLLBACK IMMEDIATE rolls back the open transactions of other
            // connections, so the switch does not wait on them.
            return
                "IF (SELECT COUNT(*) FROM ServerNode WHERE Up=1) > 0 " +
                String.Format("ALTER DATABASE {0} SET SINGLE_USER WITH ROLLBACK IMMEDIATE", QuoteIdentifier(dbCatalog));
        }

        private static string RestoreDatabaseMultiUserMode(string dbCatalog)
        {
            return String.Format("ALTER DATABASE {0} SET MULTI_USER", QuoteIdentifier(dbCatalog));
        }

        /// <summary>
        /// Brackets the name and doubles any closing bracket, so "a]b" becomes "[a]]b]".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Returns the commands framed by separate BEGIN TRANSACTION and COMMIT entries; an empty
        /// input still yields those two.
        /// </summary>
        private static IEnumerable<string> WrapInTransaction(IEnumerable<string> sqlCommands)
        {
            IList<string> result = new List<string> {"BEGIN TRANSACTION"};
            foreach (var sqlCommand in sqlCommands)
            {
                result.Add(sqlCommand);
            }
            result.Add("COMMIT");
            return result;
        }

        private static int ExecuteDbCommand(string dbServer, string dbCatalog, string toolCommand)
        {
            IEnumerable<string> dbCommands;
            Action<SqlConnection> preDbCommand = NothingToDo;
            switch (toolCommand)
            {
                case "-sendStopMessages":
                    // First() keeps only the first statement produced for the systemVersion
                    // setting.
                    dbCommands = WrapInTransaction(new List<string>
                    {
                        SetDatabaseValuesLogic.CreateSqlStringCommonConfig("systemVersion",
                                        UpgradeVersion).First(),
                        BuildZombieModeMessages()
                    });
                    break;

                case "-closeOtherConnections":
                    // Only this command waits for nodes to go down before its statements run; the
                    // others use NothingToDo.
                    preDbCommand = EnsureNoWaitOnConnectionClose;
                    dbCommands = new List<string>
                    {
                        ForciblyCloseStillOpenedConnections(
                            dbCatalog),
                        RestoreDatabaseMultiUserMode(dbCatalog)
                    };
                    break;

                case "-setMultiUserMode":
                    dbCommands = new List<string>
                    {
                        RestoreDatabaseMultiUserMode(dbCatalog)
                    };
                    break;

                default:
                    PrintUsage();
                    return 2;
            }
            return RunDbQuery(dbServer, dbCatalog, dbCommands, preDbCommand);
        }

        private static void EnsureNoWaitOnConnectionClose(SqlConnection sqlConnection)
        {
            var startTime = DateTime.UtcNow;
            // Gives up after 20 seconds without an error and goes on to the upgrade either way.
            // With the 1-second sleep, that is about 20 polls.
            while (DateTime.UtcNow - startTime < TimeSpan.FromSeconds(20))
            {
                var serverNodesQuery = new StringBuilder(@"SELECT COUNT(*) FROM ServerNode WHERE Up=1");
                var selectResult = ExportDbUtils.ExecuteQuery(sqlConnection, serverNodesQuery, null, true);
                // Leaves the loop only when a row came back and its first value parses to 0.
                // Int32.Parse throws on a non-numeric value.
                if (selectResult.Count > 0 && Int32.Parse(selectResult[0]) == 0)
                {
                    Console.WriteLine("No more servers online.");
                    break;
                }

                Console.WriteLine("There are still servers online. Pooling in 1 second(s)");
                Thread.Sleep(TimeSpan.FromSeconds(1));
            }
            Console.WriteLine("Starting database upgrade ...");
        }

        private static void NothingToDo(SqlConnection sqlConnection) { }

        private static int RunDbQuery(string databaseServer, string databaseCatalog,
                                      IEnumerable<string> sqlCommand, Action<SqlConnection> preDbAction)
        {
            var connectionString = ServerStorageSessionFactoryProvider.GetMsSqlServerConnectionString(databaseServer, databaseCatalog);
            using (var sqlConnection = new SqlConnection(connectionString))
            {
                ExportDbUtils.OpenConnectionWithRetries(sqlConnection);
                try
                {
                    // The pre-action runs on the same open connection before the statements, and
                    // the finally closes it even if either one throws.
                    preDbAction(sqlConnection);
                    return (ServerUpgradeUtils.PerformDbCommands(sqlCommand, sqlConnection) ? 0 : 1);
                }
                finally
                {
                    sqlConnection.Close();
                }
            }
        }
    }
}
