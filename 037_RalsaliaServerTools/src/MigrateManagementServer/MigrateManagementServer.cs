/*
 * Moves the management server's MongoDB role from a dead host to the host this tool runs on,
 * optionally logging all console output to a file. Main parses positional arguments into static
 * fields, redirects the console, runs the migration and always restores and closes the streams in
 * its finally block. The migration checks the host and service state, initializes the management
 * environment, and finds both hosts' non-arbiter node records. It then asks MongoConfigurer to
 * rename the replica member and, when a distinct old node exists, moves the volume path and active
 * state from the old node record to the new one in storage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Admin;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.MongoServices;
using Ralsalia.Server.Tools.Integrity;

namespace Ralsalia.Server.Tools.MigrateManagementServer
{
    [PublicTool("Migration", "Migrate dead management server to new one")]
    [Sis2AccessRequired(true)]
    public class MigrateManagementServer
    {
        /// <summary>
        /// Set by ParseParameters from positional arguments: index 0 is the new (target) host,
        /// index 1 the old host and index 2 an optional output file path.
        /// </summary>
        static string oldManagementServer;
        static string newManagementServer;
        static string outputFile;

        /// <summary>
        /// Hold the redirection state opened by RedirectConsoleOutput; they stay null when no
        /// output file is given, and FlushWriteStreams checks each one before using it.
        /// </summary>
        static FileStream outStream = null;
        static StreamWriter writer = null;
        static TextWriter oldOut = null;

        public static void Main(string[] args)
        {
            // With fewer than two arguments the method returns before the try block, so no
            // redirection happens and the finally block does not run.
            if (args.Length < 2)
            {
                PrintUsage();
                return;
            }

            try
            {
                ParseParameters(args);
                // Redirection happens right after parsing, so every later message, including
                // exception text from the catch blocks, goes to the output file when one is given.
                RedirectConsoleOutput(outputFile);
                Console.WriteLine("Migrating {0} to {1}", oldManagementServer, newManagementServer);
                var success = RunMigrateServer(oldManagementServer, newManagementServer);
                ReportResult(success);
                // Streams are flushed and closed in the finally block, after any exception text
                // has been written.
            }
            catch (UsageException e)
            {
                Console.WriteLine("Invalid program parameter(s): {0}", e.Message);
                Console.WriteLine();
                PrintUsage();
            }
            catch (Exception e)
            {
                Console.WriteLine("Unhandled exception: {0}", e);
            }
            finally
            {
                FlushWriteStreams();
            }
        }

        static void FlushWriteStreams()
        {
            // The console is pointed back at the original writer before the file writer is closed,
            // so later writes do not target a closed writer.
            if (oldOut != null)
            {
                Console.SetOut(oldOut);
            }
            if (writer != null)
            {
                // Closing the StreamWriter flushes its buffered text before the FileStream is
                // closed.
                writer.Close();
            }
            if (outStream != null)
            {
                outStream.Close();
            }
        }

        static void RedirectConsoleOutput(string outputFilePath)
        {
            if (outputFilePath == null)
            {
                return;
            }

            // The original writer is saved before the file is opened, so FlushWriteStreams can
            // restore it even when opening fails.
            oldOut = Console.Out;
            try
            {
                outStream = new FileStream(outputFilePath, FileMode.OpenOrCreate, FileAccess.Write);
                writer = new StreamWriter(outStream);
            }
            catch (Exception e)
            {
                // On failure the message goes to the unredirected console, and output stays there
                // for the rest of the run.
                Console.WriteLine("Cannot open {0} for writing", outputFilePath);
                Console.WriteLine(e.Message);
                return;
            }
            Console.SetOut(writer);
        }

        static void ReportResult(bool result)
        {
            Console.WriteLine("Completed with success: " + result);
        }

        private static bool RunMigrateServer(string oldMgmtServerName, string newMgmtServerName)
        {
            IManagementServiceManager sm = new ManagementServiceManager();
            // Compares against the static target host rather than the parameter, ignoring case, so
            // "MGMT2" and "mgmt2" match.
            if (!Environment.MachineName.Equals(newManagementServer, StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("Server-Tool MigrateManagementServer must run from the target host: {0}, current host name: {1}", newManagementServer, Environment.MachineName);
                return false;
            }
            // The service must be fully Stopped; any other status, including a pending one, ends
            // the run with failure.
            if (sm.GetServiceStatus("EvteTo Mirage Management Service") != ServiceControllerStatus.Stopped)
            {
                Console.WriteLine("Mirage Management Service must be stopped in order to use Server-Tool MigrateManagementServer");
                return false;
            }
            ToolsEntryPoint.EnsureManagementEnvironmentInitialized(ToolsEntryPoint.DoesToolRequiresSis2Access(typeof(MigrateManagementServer)));

            // Loads every mongo server node record once, and both host lookups below search this
            // same in-memory list.
            List<MongoServerNode> mongoNodes = ((DatabaseBasedCommonEnvironment)ToolsEntryPoint.CommonEnvironment).Storage.RunQuery(
                s => ((DatabaseBasedCommonEnvironment)ToolsEntryPoint.CommonEnvironment).CommonStorageOperations.GetAllMongoServerNodes(s)).ToList();
            // Matches the host name case-insensitively and skips arbiter nodes; if several nodes
            // match, the first one in query order wins.
            MongoServerNode newMongoNode =
                mongoNodes.FirstOrDefault(n => (n.HostName != null
                    && n.HostName.ToLower() == newMgmtServerName.ToLower() &&
                    !MongoConfigurer.IsArbiter(n)));
            foreach (var x in mongoNodes)
            {
                Console.WriteLine("{0}", x);
            }

            MongoServerNode oldMongoNode = null;
            bool copyMetadataFlag = true;
            if (newMongoNode == null)
            {
                Console.WriteLine("Target mgmt server wasn't found in database. exiting");
                return false;
            }

            // old mongo is optional. target mongo node might be really all we have.
            if (oldMgmtServerName != null)
            {
                oldMongoNode = mongoNodes.FirstOrDefault(n => (n.HostName != null
                                                               && n.HostName.ToLower() == oldMgmtServerName.ToLower() &&
                                                               !MongoConfigurer.IsArbiter(n)));
            }

            // When no old node is found, the new node stands in for it, so the rename gets the
            // same replica name twice and the final storage update is skipped.
            if (oldMongoNode == null)
            {
                oldMongoNode = newMongoNode;
                copyMetadataFlag = false;
            }

            // oldMongoNode cannot be null here, so the run fails only when neither node has a
            // volume path.
            if (newMongoNode.VolumePath == null && oldMongoNode != null && oldMongoNode.VolumePath == null)
            {
                Console.WriteLine("Can't find target volume path. exiting");
                return false;
            }

            // Builds a copy of the new node that carries 40001 and the old node's volume path,
            // with every other optional argument left null.
            var nodeChoice = MongoServerNode.Copy(
                                newMongoNode,
                                null,
                                null,
                                null,
                                40001,
                                null,
                                oldMongoNode.VolumePath,
                                null,
                                null,
                                null);

            var localMongoPath = Constants.DefaultMongoDbLocalFolder;
            var mongoConfigurer = new MongoConfigurer(
                ToolsEntryPoint.CommonEnvironment,
                new ManagementServiceManager(),
                localMongoPath,
                new MongoReplsetOperations(localMongoPath),
                null);
            // Both replica names use the host:port form, with the new node first and the old one
            // second.
            var res = mongoConfigurer.RenameMongoNode(nodeChoice, ToReplicaNameFormat(newMongoNode), ToReplicaNameFormat(oldMongoNode));

            Console.WriteLine("running move logic result:");
            Console.WriteLine("{0}", res);
            // Success is judged only by whether the result contains the lowercase text "true";
            // anything else counts as a failed move.
            if (!res.Contains("true"))
            {
                Console.WriteLine("error in moving management server");
                return false;
            }

            // Without a distinct old node there is no metadata to hand over, so the rename alone
            // counts as success.
            if (!copyMetadataFlag)
            {
                return true;
            }


            // set new node active with moved metadata. remove metadata info from older node.
            ((DatabaseBasedCommonEnvironment)ToolsEntryPoint.CommonEnvironment).Storage.RunUpdate(s =>
            {
                // Both records change inside one RunUpdate call: the new node takes the volume
                // path and becomes active, while the old node becomes secondary and inactive with
                // no volume.
                newMongoNode.VolumePath = oldMongoNode.VolumePath;
                newMongoNode.IsActive = true;
                newMongoNode.InactiveCause = MongoInactiveCause.Default;

                oldMongoNode.MongoReplicasetStatus = MongoReplicaSetStatus.Secondary;
                oldMongoNode.VolumePath = null;
                oldMongoNode.IsActive = false;
                oldMongoNode.InactiveCause = MongoInactiveCause.Default;
                ((DatabaseBasedCommonEnvironment)ToolsEntryPoint.CommonEnvironment).ManagementStorageOperations.
                    UpdateMongoServerNodes(s, new List<MongoServerNode>() { newMongoNode, oldMongoNode });
            });
            return true;
        }

        static string ToReplicaNameFormat(MongoServerNode node)
        {
            // Joins host and port with a colon, so HostName "mgmt1" with Port 5000 gives
            // "mgmt1:5000".
            return string.Format("{0}:{1}", node.HostName, node.Port);
        }

        private static void ParseParameters(string[] args)
        {
            // Arguments are positional; a fourth argument throws UsageException, which Main
            // reports before printing usage.
            for (int i = 0; i < args.Length; i++)
            {
                switch (i)
                {
                    case 0:
                        newManagementServer = args[i];
                        break;
                    case 1:
                        oldManagementServer = args[i];
                        break;
                    case 2:
                        outputFile = args[i];
                        break;

                    default:
                        throw new UsageException("expected only 3 arguments");
                }
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} <new management server> <old management server>",
                              typeof(MigrateManagementServer).Name);
            Console.WriteLine("new management server - new host name of management server");
            Console.WriteLine("old management server - old host name of management server");
        }
    }
}
