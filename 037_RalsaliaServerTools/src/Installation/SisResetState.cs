/*
 * Deletes the SIS transaction log directory of one volume. Main takes the volume root, derives the
 * log directory with StaticUtils.ConstructSisTransLogDir and passes it to RemoveTransactionLogs.
 * That method deletes the whole directory recursively, and does nothing if it does not exist.
 * Without arguments Main prints usage and returns 2; otherwise it returns 0.
 */
using System;
using System.Threading;

using Ralsalia.Common;
using Ralsalia.Common.Resources;
using Ralsalia.Common.FileSystem;

using Ralsalia.Server.Common;
using Ralsalia.Server.Common.FileSystem;

using Out = System.Console;

namespace Ralsalia.Server.Tools.Installation
{
    /// <summary>
    /// SIS cleanup tool implementation.
    /// </summary>
    [PublicTool]
    internal static class SisResetState
    {
        /// <summary>
        /// Reset the SIS log directory.
        /// </summary>
        public static void RemoveTransactionLogs(string logStorage)
        {
            Out.WriteLine("Removing all SIS transaction logs at {0}...", logStorage);

            IFileSystem fileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
            FileProperties logsDir = new FileProperties { path = logStorage };
            if (fileSystem.Exists(logsDir)) fileSystem.DeleteDir(logsDir, true);
        }


        /// <summary>
        /// Remove remnant SIS files.
        /// </summary>
        public static int Main(string[] args)
        {
            // Only the first argument is used; any extra arguments are ignored.
            if(args.Length < 1)
            {
                PrintUsage();
                return 2;
            }

            string volumePath = args[0];

            // The log directory is not given by the user but derived from the volume root, so
            // callers pass the root rather than the log path.
            RemoveTransactionLogs(StaticUtils.ConstructSisTransLogDir(volumePath));

            return 0;
        } // Main()


        /// <summary>
        /// Print tool usage.
        /// </summary>
        private static void PrintUsage()
        {
            Out.WriteLine("The tool cleans up any SIS transaction log leftovers. Any cached SIS state is lost by the server, SIS leaks are possible as a result of this operation.");
            Out.WriteLine("By default, the state of ALL SIS volumes is cleaned up, user can provide volume Id of specific volume if needed");
            Out.WriteLine("Usage: {0} <volume root> ", typeof(SisResetState).Name);
            Out.WriteLine("Tool requirements:");
            Out.WriteLine("1. Target volume should be unmounted when running the tool");
            Out.WriteLine("2. (if volume is mounted) Server services must be stopped when running the tool");
        }
    } // class SisResetState
} // namespace Ralsalia.Server.Tools.Installation;
