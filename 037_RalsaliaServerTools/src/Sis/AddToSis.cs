/*
 * Copies a directory tree or a single file from the local disk into a deduplicating file system
 * built on a SIS root, optionally under a path prefix. Main stores the source and destination file
 * systems in static fields before scanning. CopyToSis, the callback handed to SisBase.Scan, then
 * reads each relative path from one and writes the same path into the other, updating progress
 * counters shared with SisBase.
 */
using System;

using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.Sis
{
	[DevTool("Utilities", "Add files to SIS for efficient dedup")]
    class AddToSis : SisBase
    {
        // Context of file-system objects
        private static IReadOnlyFileSystem DirectFileSystem;
        private static IFileSystem DedupFileSystem;

        private static long TotalUncompressedSize = 0;

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: {0} [-quiet] <SIS root> <dir to add> [path prefix]", typeof(AddToSis).Name);
                return;
            }

            try
            {
                // Returns the index of the first positional argument that follows any leading
                // options such as -quiet.
                int arg_index = SisBase.CommonParseOptions(args);
                string sis_root = args[arg_index++];
                string dir_to_add = args[arg_index++];

                NativeFileSystem native_fs = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
                
                var fsCreationContext = VolumeMountingUtils.CreateDedupFileSystemContext(new MountedFileSystem(native_fs, sis_root), ToolsEntryPoint.CommonEnvironment.DefaultVolume);
                DedupFileSystem = new DedupFileSystem(fsCreationContext);

                // A third positional argument wraps the dedup file system, so every copied path
                // lands under that prefix.
                if (args.Length > arg_index)
                    DedupFileSystem = new MountedFileSystem(DedupFileSystem, args[arg_index++]);

                Console.WriteLine("Copying file(s)...");

                if (native_fs.IsDir(dir_to_add))
                {
                    DirectFileSystem = new MountedFileSystem(native_fs, dir_to_add);

                    // Each directory listed at the top of the source mount is passed to Scan as a
                    // path relative to that mount.
                    foreach (string dir_item in DirectFileSystem.ListDirectories(string.Empty))
                    {
                        SisBase.Scan(DirectFileSystem, dir_item, CopyToSis);
                    }
                }
                else
                {
                    // For a single file the unmounted native file system is used, so the given
                    // path is read as is, and the same path string is created in the dedup file
                    // system.
                    DirectFileSystem = native_fs;
                    CopyToSis(new ScanEntry(dir_to_add, false, null));
                }

                Console.WriteLine("\r");

            }
            catch (Exception ex)
            {
                ExceptionUtils.ReThrowExceptionIfFatal(ex);
                Console.WriteLine(ex);
            }
        }

        private static void CopyToSis(ScanEntry scanEntry)
        {
            try
            {
                string rel_path = scanEntry.Path;
                using (IFileStream file_reader = DirectFileSystem.OpenFileRead(new FileProperties { path = rel_path }))
                {
					// Interlocked keeps the shared counters exact if Scan invokes this callback
					// from several threads.
					System.Threading.Interlocked.Increment( ref SisBase.totalFileCount );
					System.Threading.Interlocked.Add(ref TotalUncompressedSize, file_reader.Length);
					
                    using (IFileStream file_writer = DedupFileSystem.CreateFile(new FileProperties { path = rel_path }))
                    {
                        DataUtils.CopyContent(file_reader, file_writer);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure on one file is printed and the scan goes on, and progress is still
                // printed below.
                ExceptionUtils.ReThrowExceptionIfFatal(ex);
                Console.WriteLine("Error adding {0} to SIS: {1}", scanEntry.Path, ex.Message);
            }

            PrintProcessedFiles();
        }
    }
}
