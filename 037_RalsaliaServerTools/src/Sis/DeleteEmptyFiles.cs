/*
 * Walks a directory tree depth-first on the NAS file system and deletes every file that the
 * listing reports with size zero. The size is read again just before each deletion.
 */
using System;

using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.Sis
{
    [DevTool("Utilities", "Clean up all files with size zero")]
    public class DeleteEmptyFiles : SisBase
    {
        private static NasFileSystem fs;

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: {0} <root>", typeof(DeleteEmptyFiles).Name);
                return;
            }

            fs = new NasFileSystem(ToolsEntryPoint.ThreadPool);
            string root = args[0];
            ProcessDir(root);
        }

        private static void ProcessDir(string root)
        {
            foreach (FileEntryInfo entry in fs.EnumerateDirectoryContents(root))
            {
                if (entry.IsDir)
                {
                    // Subdirectories are processed fully before the remaining entries of the
                    // current directory.
                    ProcessDir(StringUtils.ConcatPath(root, entry.Name));
                    continue;
                }
                if (entry.Size == 0)
                {
                    ProcessFile(StringUtils.ConcatPath(root, entry.Name));
                }
            }
        }

        private static void ProcessFile(string path)
        {
            try
            {
                // A file listed as empty that has grown since the listing is left in place.
                long size = fs.GetFileSize(new FileProperties { path = path });

                // check that the file is not the one we create while writing
                if (size == 0)
                {
                    Console.WriteLine("Removing file: {0}", path);
                    fs.DeleteFile(new FileProperties { path = path });
                }
            }
            catch (Exception ex)
            {
                // An error on one file is printed and the walk continues with the next entry.
                Console.WriteLine("Error processiong {0}: {1}", path, ex.Message);
            }
        }
    }
}
