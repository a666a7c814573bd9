/*
 * Copies configuration files from every non-obsolete Mirage server and from each management node
 * reported Up into a local collection folder. Main parses the command line, builds the admin API
 * proxy and the native file system, and hands them to an instance whose Go method does the work.
 * Go pages through all server nodes first, then pages through management nodes and resolves the Up
 * ones back to server nodes. For each node it builds a source path on the remote c$ administrative
 * share and a per-host target folder, then copies the files whose names contain ".config".
 * Failures are logged to the console, and collection continues with the next file or node.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Ralsalia.Common.FileSystem;
using Ralsalia.Management.Common;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Tools.Common;
using ServerNode = Ralsalia.Common.SerializedObjects.ServerNode;

namespace Ralsalia.Server.Tools.ConfigCourier
{
    [SettingsExport]
    [DevTool("Utilities", "Export Servers app config files")]

    public class ConfigCourier
    {
        /// <summary>
        /// Set by ParseOptions; stays null when its option is not given on the command line.
        /// </summary>
        private static string paramOutputFolder;
        private static string paramMgmtServerAddress;

        /// <summary>
        /// Returns the result of Go, which counts failed nodes, or -1 when argument checks or setup
        /// throw; only a SyntaxException also prints usage, while any other exception, including an
        /// unknown option, just prints the exception.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                // Validation only counts arguments: at least four are required, matching two
                // options with one value each, before ParseOptions reads them.
                ValidateArgs(args);
                ParseOptions(args);

                string mgmtAddr = NetUtils.ConstructMgmtAddress(paramMgmtServerAddress);
                // The collection root is built from the output folder and a fixed "Config"
                // segment; the constructor creates it when it is missing.
                string targetPath = PathUtils.FullPath(paramOutputFolder, "Config");
                IFileSystem fs = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
                IAdminApi adminApi = new AdminApiProxy(mgmtAddr);
                ConfigCourier cc = new ConfigCourier(adminApi, targetPath, fs);
                return cc.Go();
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
            Console.Out.WriteLine("Collect config files of all Mirage servers and Managment servers to specific directory");
            Console.WriteLine(
                "Usage: {0} [options] ",
                typeof(ConfigCourier).Name);

            Console.WriteLine("Options: -outputFolder <path> Print output to the file");
            Console.WriteLine("         -MirageMgmtIp <ip>   Provide mgmt server ip");
        }

        /// <summary>
        /// Reads option/value pairs from the start of args, and each recognized option consumes the
        /// following argument by advancing i. Parsing stops at the first argument without a leading
        /// dash, so "-outputFolder out stray -MirageMgmtIp host1" leaves the address null. Option
        /// names match case-sensitively.
        /// </summary>
        private static void ParseOptions(string[] args)
        {
            for (int i = 0; i < args.Length; ++i)
            {
                string arg = args[i];
                if (!arg.StartsWith("-"))
                    break;
                switch (arg)
                {
                    case "-outputFolder":
                        paramOutputFolder = args[++i];
                        break;
                    case "-MirageMgmtIp":
                        paramMgmtServerAddress = args[++i];
                        break;
                    default:
                        throw new ArgumentException("Unknown option " + arg);
                }
            }
        }

        private static void ValidateArgs(string[] args)
        {
            if (args.Length < 4)
            {
                throw new SyntaxException("Missing arguments");
            }
        }

        /// <summary>
        /// Name fragments used by GetFiles: a file is copied when its name contains any entry
        /// anywhere, so both "app.exe.config" and "web.config.bak" qualify.
        /// </summary>
        private readonly Collection<string> ImportantConfigFiles = new Collection<string> { ".config" };
        
        private IAdminApi adminApi;
        private string sysreportCollectionDir;
        private IFileSystem fileSystem;
        private IEnumerable<ServerNode> servers;
        private IEnumerable<CombinedMgmtNode> Mgmservers;

        /// <summary>
        /// Creates the collection directory eagerly through System.IO, including any missing parent
        /// directories, while all later copying goes through the injected file system.
        /// </summary>
        public ConfigCourier(IAdminApi adminApi, string sysreportCollectionDir, IFileSystem fs)
        {
            this.adminApi = adminApi;
            this.sysreportCollectionDir = sysreportCollectionDir;

            if (!Directory.Exists(sysreportCollectionDir))
                Directory.CreateDirectory(sysreportCollectionDir);

            fileSystem = fs;
        }
      /// <summary>
      /// Collect all configuration  files from mirage servers and mangment servers
      /// </summary>
      public int Go()
        {
            // GetServers is lazy: no request is sent until GetRelevantSerevrs copies the sequence
            // into an array.
            servers = GetServers();
            int ret = 0;
            // Only obsolete nodes are skipped here; nodes flagged Management stay in the list and
            // are routed to the management install folder by GetConfigFiles.
            foreach (var existingServer in GetRelevantSerevrs(servers))
            {
                try
                {
                    GetConfigFiles(existingServer);
                }
                catch (Exception exc)
                {
                    Console.WriteLine("Failed getting logs from: '{0}'", existingServer.Server);
                    Console.WriteLine(exc);
                    // ret counts nodes whose processing threw out of GetConfigFiles; copy errors
                    // caught inside GetConfigFiles or GetFile are only logged and do not raise it.
                    ++ret;
                }
            }
            Mgmservers = GetManagmentServers();
            // Management nodes arrive as CombinedMgmtNode records; only those with status Up are
            // kept, and their Ids are passed to GetServers to get ServerNode entries that
            // GetConfigFiles can process.
            var activeMgmtServers = adminApi.GetServers(Mgmservers
                .Where(server => server.Status == CombinedMgmtNodeStatus.Up).Select(server => server.Id).ToList());

            foreach (var existingMgmtServer in activeMgmtServers)
            {
                try
                {
                    GetConfigFiles(existingMgmtServer);
                }
                catch (Exception exc)
                {
                    Console.WriteLine("Failed getting logs from: '{0}'", existingMgmtServer.Server);
                    Console.WriteLine(exc);
                    ++ret;
                }
            }
            return ret;
        }

        /// <summary>
        /// Materializes the sequence once, which drains every page of GetServers, then lazily
        /// filters out obsolete nodes.
        /// </summary>
        private IEnumerable<ServerNode> GetRelevantSerevrs(IEnumerable<ServerNode> serverNodes)
        {
            ServerNode[] servers = serverNodes as ServerNode[] ?? serverNodes.ToArray();
            return servers.Where(server =>  !server.Obsolete);
        }
        /// <summary>
        /// Copy config files from mirage server to colleciton dir
        /// </summary>
        /// <param name="serverNode">Mirage server</param>
        private void GetConfigFiles(ServerNode serverNode)
        {
            Console.WriteLine("Collecting mirage config files from {0} {1}", serverNode.Management? "Mangment" : "Server", serverNode.Server);
            string uncPath;
            // The Management flag picks the install folder: for host "srv01" a regular server
            // reads \\srv01\c$\Program Files\Ralsalia\Mirage Server\, and a management node reads
            // the Mirage Management Server folder on the same share.
            if (serverNode.Management)
            {
                uncPath = GetUncPathOfManagmentServerConfigFiles(serverNode);
            }
            else
            {
                uncPath = GetUncPathOfServerConfigFiles(serverNode);
            }
            string targetPath = GetTargetPath(serverNode);
            // Any exception from listing or copying is logged here and not rethrown, so it never
            // reaches the failure count in Go.
            try
            {
                GetFiles(uncPath, targetPath, serverNode,ImportantConfigFiles);
            }
            catch (Exception exc)
            {
                Console.WriteLine("Windows events collection failed with exception {0}", exc);
            }
        }

        private void GetFiles(string sourceDir, string targetDir, ServerNode serverNode, Collection<string> whiteList )
        {
            foreach (FileEntryInfo fileEntry in fileSystem.EnumerateDirectoryContents(sourceDir))
            {
                // string.Contains is ordinal and case-sensitive, so "APP.CONFIG" would not match
                // the ".config" entry.
                if (whiteList.Any(s => fileEntry.Name.Contains(s)))
                {
                    GetFile(sourceDir, targetDir, serverNode, fileEntry);
                }
            }
        }
        /// <summary>
        /// Get individual file from remote path and copy to the collection directory based on the server name
        /// </summary>
        /// <param name="sourceDir">source directory</param>
        /// <param name="targetDir">collection directory</param>
        /// <param name="serverNode">the server</param>
        /// <param name="fileEntry">the specific file</param>

        private void GetFile(string sourceDir, string targetDir, ServerNode serverNode, FileEntryInfo fileEntry)
        {
            string sourcePath = StringUtils.ConcatPath(sourceDir, fileEntry.Name);
            // The target name keeps only the part after the last backslash, so an entry named
            // "sub\app.config" lands as "app.config" directly in the target folder.
            string targetPath = StringUtils.ConcatPath(targetDir, GetFileName(fileEntry));

            try
            {
                // A failed copy is logged with both paths and the host, then skipped so the
                // remaining files are still copied.
                fileSystem.CopyFile(new FileProperties { path = sourcePath }, targetPath);
            }
            catch (Exception exc)
            {
                Console.WriteLine("Failed copying  file: '{0}' --> '{1}' on server: '{2}'", sourcePath, targetPath,
                    serverNode.Server);
                Console.WriteLine(exc);
            }
        }

        /// <summary>
        /// calculate the target path for  the config files based on the server name
        /// </summary>
        /// <param name="serverNode">the server</param>
        private string GetTargetPath(ServerNode serverNode)
        {
            // For host "srv01" under collection root R, the path is built from R, "ServerConfig"
            // and "srv01", or from "MangmentsConfig" for management nodes, giving one folder per
            // host.
            return PathUtils.FullPath(sysreportCollectionDir, serverNode.Management ? "MangmentsConfig" : "ServerConfig", serverNode.Server);
        }
        /// <summary>
        /// calculate the source path for server config files in the remote host based on server name
        /// </summary>

        private string GetUncPathOfServerConfigFiles(ServerNode serverNode)
        {
            return string.Format("\\\\{0}\\c$\\Program Files\\Ralsalia\\Mirage Server\\", serverNode.Server);
        }
        /// <summary>
        /// calculate the surce path for mangment server config files in th remotehost based on server name
        /// </summary>
        private string GetUncPathOfManagmentServerConfigFiles(ServerNode serverNode)
        {
            return string.Format("\\\\{0}\\c$\\Program Files\\Ralsalia\\Mirage Management Server\\", serverNode.Server);
        }
        /// <summary>
        /// cacualte the file name based on the source file name
        /// </summary>
        private string GetFileName(FileEntryInfo fileEntry)
        {
            // Splits on backslash and takes the last piece; a name without backslashes comes back
            // unchanged.
            return fileEntry.Name.Split('\\').Last();            
        }
        /// <summary>
        /// Lazy pager: the do-while fetches at least one page, yields every element of it, and asks
        /// again with the same PageProperties object while NextPageAvailable is true.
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
        /// <summary>
        /// Same paging pattern as GetServers but over management node records, and likewise
        /// deferred until enumerated.
        /// </summary>
        private IEnumerable<CombinedMgmtNode>  GetManagmentServers()
        {
            var pageProperties = new PageProperties();
            QueryPage<CombinedMgmtNode> queryPage;
            do
            {
                queryPage = adminApi.NextManagementServerNodes(pageProperties);

                foreach (var server in queryPage.Elements)
                {
                    yield return server;
                }
            }
            while (queryPage.NextPageAvailable);
        }
    }
}
