/*
 * Converts a deletion-list file into plain text with one path per line. The input may sit inside a
 * SIS store or be a plain extracted file, and GetInStream chooses how to open it. DelListReader
 * then yields paths until it returns null, and each path is written to the output file, which is
 * created or overwritten.
 */
using System;
using System.IO;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.Sis
{
    [DevTool("SIS", "Translate and export DelList content into text file")]
    class DelListExport
    {
        public static void Main(string[] args)
        {
            // Arguments beyond the first two are ignored.
            if (2 > args.Length)
            {
                Console.WriteLine("Usage: {0} <in-path> <out-path>", typeof (DelListExport).Name);
                Console.WriteLine("  in-path: full path to the dellist (can be in SIS, or extracted)");
                Console.WriteLine("  out-path: full path to the output ASCII dellist");
                return;
            }

            string inPath = args[0];
            string outPath = args[1];

            IFileSystem fileSystem = new NasFileSystem(ToolsEntryPoint.ThreadPool);

            // First, get the in stream from the given file..
            IFileStream inStream = GetInStream(fileSystem, inPath);
            if (null == inStream)
            {
                Console.WriteLine("ERROR: In file not found.");
                return;
            }

            using (DelListReader reader = new DelListReader(inStream))
            using (FileStream outStream = new FileStream(outPath, FileMode.Create, FileAccess.Write))
            {
                // The writer is not in a using block, so the Flush after the loop is what pushes
                // buffered text to outStream before the using blocks dispose it.
                TextWriter writer = new StreamWriter(outStream);

                string entryPath = reader.ReadNextPath();
                while (null != entryPath)
                {
                    writer.WriteLine(entryPath);
                    entryPath = reader.ReadNextPath();
                }

                writer.Flush();
            }
        }

        private static IFileStream GetInStream(IFileSystem fs, string inPath)
        {
            // A non-empty SIS root means the path lies inside a store. The file system is mounted
            // at that root, a dedup file system is built on the common environment's default
            // volume, and the path is translated into the store before opening. Otherwise the file
            // is opened directly.
            string sisPath = SisUtils.FindSisRoot(fs, inPath);
            if (!String.IsNullOrEmpty(sisPath))
            {
                // In SIS..
                MountedFileSystem mountedFs = new MountedFileSystem(fs, sisPath);
                // The cast throws InvalidCastException if the tools' common environment is not
                // DatabaseBasedCommonEnvironment.
                IDedupFileSystemCreationContext dedupContext =
                    Common.VolumeMountingUtils.CreateDedupFileSystemContext(mountedFs, ((DatabaseBasedCommonEnvironment) ToolsEntryPoint.CommonEnvironment).DefaultVolume);
                DedupFileSystem dedupFileSystem = new DedupFileSystem(dedupContext);

                string sisDedupedPath = SisUtils.TryFixRemotePath(SisUtils.ExtractInSisPath(inPath, sisPath), mountedFs, dedupFileSystem);
                return dedupFileSystem.OpenFileRead(new FileProperties{path = sisDedupedPath}, false);
            }

            return fs.OpenFileRead(new FileProperties{path = inPath});
        }
    }
}
