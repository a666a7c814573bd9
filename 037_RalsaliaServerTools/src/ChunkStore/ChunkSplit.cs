/*
 * Command-line tool that prints the chunk hashes of one file as found in each archived version of
 * a CVD's volume. It mounts the volume under the given root, wraps it in a machine file system,
 * and for every archived version opens the input file and runs it through ChunkSplitter, printing
 * one hash per line and then a separator.
 */
using System;

using Ralsalia.Common;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.ChunkStore
{
    [DevTool("ChunkStore", "Perform file chunking: split file to blocks according to block-level dedup logic")]
    public class ChunkSplit
    {
        public static void Main(string[] args)
        {
            // Fewer than three arguments prints usage; any arguments after the third are ignored.
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: {0} <root> <cvd-id> <input file>", typeof(ChunkSplit).Name);
                return;
            }
            try
            {
                var root = args[0];
                var cvdId = new PvdId(long.Parse(args[1]));
                var inputFile = args[2];

                var fs = VolumeMountingUtils.MountVolumeOfCvd(root, cvdId);
                // The mounted volume is passed twice, filling both file system parameters of
                // CreateMachineFileSystem.
                var flatteningFs = CvdAccessor.CreateMachineFileSystem(
                    ToolsEntryPoint.CommonEnvironment,
                    cvdId, fs, fs);

                var archives = flatteningFs.GetArchivedVersions();
                foreach (var archiveInfo in archives)
                {
                    Console.WriteLine(string.Format("Archive: '{0}'", archiveInfo));
                    using (var stream = flatteningFs.GetArchiveOpener(archiveInfo)
                        .OpenFileRead(new FileProperties { path = inputFile }))
                    {
                        var splitter = new ChunkSplitter();
                        foreach (var hash in splitter.EnumerateHashes(stream))
                        {
                            Console.WriteLine(hash);
                        }
                    }

                    Console.WriteLine("----------------------------------------");
                    Console.WriteLine();
                }
            }
            catch (Exception e)
            {
                // Fatal exceptions propagate; any other error, such as a FormatException from a
                // non-numeric cvd-id, is printed and ends the tool, so archives after a failing
                // one are not processed.
                e.ReThrowExceptionIfFatal();
                Console.WriteLine(e);
            }
        }
    }
}
