/*
 * Empties a storage directory given on the command line while keeping the directory itself. Main
 * checks the argument count, strips one trailing '?' from the path and hands it to RemoveSis.
 * RemoveSis acts only if the path exists, then DeleteDirContents removes each subdirectory
 * recursively followed by each remaining file. Exceptions from the file system are not caught, so
 * they end the tool.
 */
using System;
using System.Collections.Generic;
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
    static class SisCleanup
    {
        public static int Main(string[] args)
        {
            // With no arguments, usage is printed and exit code 2 is returned; any arguments after
            // the first are ignored.
            if(args.Length < 1)
            {
                PrintUsage();
                return 2;
            }

            string path = args[0];
            // Only one trailing '?' is removed, so "D:\Store??" becomes "D:\Store?".
            if(path.EndsWith("?"))
            {
                path = path.Substring(0, path.Length - 1);
            }

            Out.WriteLine("Clearing files from {0}", path);

            RemoveSis(path);

            // Exit code 0 is returned even when the path did not exist and nothing was deleted.
            return 0;
        } // Main()


        /// <summary>
        /// Print tool usage.
        /// </summary>
        private static void PrintUsage()
        {
            Out.WriteLine("The tool cleans up SIS area, including all the state and ID files");
            Out.WriteLine("Usage: {0} <volume root> ", typeof(SisCleanup).Name);
        }


        private static void RemoveSis(string serverStorageDir)
        {
            IFileSystem fileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
            // A missing root is not an error: nothing is deleted and the caller still reports
            // success.
            if (fileSystem.Exists(new FileProperties { path = serverStorageDir }))
            {
                DeleteDirContents(fileSystem, serverStorageDir);
            }
        }

        /// <summary>
        /// The listed names are joined onto dir with ConcatPath, so each is treated as a name
        /// relative to dir; dir itself stays in place.
        /// </summary>
        private static void DeleteDirContents(IFileSystem fileSystem, string dir)
        {
            IEnumerable<string> innerDirs = fileSystem.ListDirectories(dir);
            foreach (string innerDir in innerDirs)
            {
                // The true argument asks for a recursive delete, so each subdirectory goes with
                // everything under it.
                fileSystem.DeleteDir(new FileProperties { path = StringUtils.ConcatPath(dir, innerDir) },true);
            }
            IEnumerable<string> innerFiles = fileSystem.ListFiles(dir);
            foreach (string innerFile in innerFiles)
            {
                fileSystem.DeleteFile(new FileProperties { path = StringUtils.ConcatPath(dir, innerFile) });
            }
        }
    } // class SisCleanup
} // namespace Ralsalia.Server.Tools.Installation;
