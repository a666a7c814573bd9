/*
 * Collects Mirage server logs and selected Windows event logs from the non-obsolete,
 * non-management servers listed by the management server into a local target directory. Main takes
 * exactly two positional arguments, the management address and the target directory, builds the
 * admin API proxy and the native file system, and runs Go. For each selected host, Go copies every
 * entry of the remote Mirage logs folder, then the whitelisted event log files, over the c$ share
 * into that host's folders. Copy failures are logged and skipped, and the return value counts
 * hosts whose processing threw past those handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Ralsalia.Common.FileSystem;
using Ralsalia.Management.Common;
using Ralsalia.Server.Tools.Common;
using ServerNode = Ralsalia.Common.SerializedObjects.ServerNode;
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Tools.LogCourier
{
    public class LogCourier
    {
        /// <summary>
        /// Returns the count from Go, or -1 on bad arguments or setup errors; only a
        /// SyntaxException also prints usage.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                ValidateArgs(args);
                string mgmtAddr = NetUtils.ConstructMgmtAddress(args[0]);
                string targetPath = args[1];
                IFileSystem fs = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
                IAdminApi adminApi = new AdminApiProxy(mgmtAddr);
                LogCourier logCourier = new LogCourier(adminApi, targetPath, fs);
                return logCourier.Go();
            }
            catch (SyntaxException exc)
            {
                Console.Out.WriteLine(exc.Message);
                Usage();
                return -1;
            }
            catch (Exception exc)
            {
                Console.Out.WriteLine(exc);
                return -1;
            }
        }

        private static void Usage()
        {
            Console.Out.WriteLine("Usage: {0} [Management Server Address] [Target Directory]", typeof(LogCourier).Name);
        }

        private static void ValidateArgs(string[] args)
        {
            // Exactly two arguments are accepted; both fewer and more are reported as missing
            // arguments.
            if (args.Length != 2)
            {
                throw new SyntaxException("Missing arguments");
            }
        }

        /// <summary>
        /// Matched by exact, case-sensitive name in GetFiles, so only these three files are copied
        /// from the event log folder.
        /// </summary>
        private readonly Collection<string> ImportantEventLogs = new Collection<string>
        {
            "Application.evtx",
            "Security.evtx",
            "System.evtx"
        };

        private IAdminApi adminApi;
        private string sysreportCollectionDir;
        private IFileSystem fileSystem;
        private IEnumerable<ServerNode> servers;

        /// <summary>
        /// Unlike the config tool, this constructor does not create the target directory.
        /// </summary>
        public LogCourier(IAdminApi adminApi, string sysreportCollectionDir, IFileSystem fs)
        {
            this.adminApi = adminApi;
            this.sysreportCollectionDir = sysreportCollectionDir;
            fileSystem = fs;
        }

        public int Go()
        {
            servers = GetServers();
            int ret = 0;
            foreach (var serverNode in GetRelevantSerevrs(servers))
            {
                try
                {
                    // Both collectors catch their own listing and copy errors, so a failure in the
                    // first does not stop the second from running.
                    GetLogs(serverNode);
                    GetWindowsEventLogs(serverNode);
                }
                catch (Exception exc)
                {
                    Console.WriteLine("Failed getting logs from: '{0}'", serverNode.Server);
                    Console.WriteLine(exc);
                    ++ret;
                }
            }
            return ret;
        }

        private IEnumerable<ServerNode> GetRelevantSerevrs(IEnumerable<ServerNode> serverNodes)
        {
            // Excludes obsolete nodes and every node whose host name equals, ignoring case, the
            // host of any management node; a host listed once as a server and once as a management
            // node is therefore dropped in both entries.
            var managementServers = serverNodes.Where(server => server.Management).Select(server => server.Server);
            return serverNodes.Where(server => !server.Obsolete && !managementServers.Any(managementServer => managementServer.Equals(server.Server, StringComparison.OrdinalIgnoreCase)));
        }

        private void GetLogs(ServerNode serverNode)
        {
            Console.WriteLine("Collecting mirage logs from {0}", serverNode.Server);
            string uncPath = GetUncPathOfServerLogs(serverNode);
            string targetPath = GetTargetPath(serverNode);
            try
            {
                GetFiles(uncPath, targetPath, serverNode);
            }
            catch (Exception exc)
            {
                Console.WriteLine("Mirage logs collection failed with exception {0}", exc);
            }
        }

        private void GetWindowsEventLogs(ServerNode serverNode)
        {
            Console.WriteLine("Collecting windows events from {0}", serverNode.Server);
            string uncPath = GetUncPathOfWindowsEventLogs(serverNode);
            string targetPath = GetTargetWindowsEventLogsPath(serverNode);
            try
            {
                GetFiles(uncPath, targetPath, serverNode, ImportantEventLogs);
            }
            catch (Exception exc)
            {
                Console.WriteLine("Windows events collection failed with exception {0}", exc);
            }
        }

        /// <summary>
        /// Copies every entry in the directory with no filtering; this overload is used for the
        /// Mirage logs folder.
        /// </summary>
        private void GetFiles(string sourceDir, string targetDir, ServerNode serverNode)
        {
            foreach (FileEntryInfo fileEntry in fileSystem.EnumerateDirectoryContents(sourceDir))
            {
                GetFile(sourceDir, targetDir, serverNode, fileEntry);
            }
        }

        private void GetFiles(string sourceDir, string targetDir, ServerNode serverNode, Collection<string> whiteList )
        {
            foreach (FileEntryInfo fileEntry in fileSystem.EnumerateDirectoryContents(sourceDir))
            {
                // Collection.Contains compares the whole name, so "Application.evtx" matches but
                // "application.evtx" or "Microsoft-Windows-X.evtx" do not.
                if (whiteList.Contains(fileEntry.Name))
                {
                    GetFile(sourceDir, targetDir, serverNode, fileEntry);
                }
            }
        }

        private void GetFile(string sourceDir, string targetDir, ServerNode serverNode, FileEntryInfo fileEntry)
        {
            string sourcePath = StringUtils.ConcatPath(sourceDir, fileEntry.Name);
            string targetPath = StringUtils.ConcatPath(targetDir, GetFileName(fileEntry));

            try
            {
                fileSystem.CopyFile(new FileProperties { path = sourcePath }, targetPath);
            }
            catch (Exception exc)
            {
                Console.WriteLine("Failed copying log file: '{0}' --> '{1}' on server: '{2}'", sourcePath, targetPath, serverNode.Server);
                Console.WriteLine(exc);
            }
        }

        /// <summary>
        /// For root D and host srv01 this gives D\srv01; event logs go one level deeper, into
        /// D\srv01\WindowsEventLogs.
        /// </summary>
        private string GetTargetPath(ServerNode serverNode)
        {
            return string.Format("{0}\\{1}", sysreportCollectionDir, serverNode.Server);
        }

        private string GetTargetWindowsEventLogsPath(ServerNode serverNode)
        {
            return string.Format("{0}\\{1}\\WindowsEventLogs", sysreportCollectionDir, serverNode.Server);
        }

        private string GetUncPathOfServerLogs(ServerNode serverNode)
        {
            return string.Format("\\\\{0}\\c$\\Program Files\\Ralsalia\\Mirage Server\\logs", serverNode.Server);
        }

        private string GetUncPathOfWindowsEventLogs(ServerNode serverNode)
        {
            // Points at the system event log folder on the remote host's c$ share.
            return string.Format("\\\\{0}\\c$\\Windows\\System32\\winevt\\Logs", serverNode.Server);
        }

        private string GetFileName(FileEntryInfo fileEntry)
        {
            return fileEntry.Name.Split('\\').Last();            
        }

        /// <summary>
        /// Deferred pager: fetches at least one page, yields each element, and repeats with the
        /// same PageProperties while NextPageAvailable is true.
        /// </summary>
        private IEnumerable<ServerNode> GetServers()
        {
            var pageProperties = new PageProperties();
            QueryPage<ServerNode> queryPage;
            do
            {
                queryPage = adminApi.NextServers(pageProperties);

                foreach (ServerNode server in queryPage.Elements)
                {
                    yield return server;
                }
            }
            while (queryPage.NextPageAvailable);
        }
    }
}
