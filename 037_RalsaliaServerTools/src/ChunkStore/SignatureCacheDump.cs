/*
 * Command-line tool that prints every ChunkInfo record stored in a signature cache. The argument
 * count picks the source: one argument names a file whose cache is read at that path with the
 * ":HashCache" suffix, and three arguments give a root, a file system ID and a file path from
 * which the cache path is derived. Both routes end in DumpCache, which validates the stream and
 * then decodes it block by block.
 */
using System;
using System.Collections.Generic;

using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Net.Signatures;

namespace Ralsalia.Server.Tools.ChunkStore
{
    [DevTool("ChunkStore", "Dump for MD5/block-level signature cache")]
    public class SignatureCacheDump
    {
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                PrintUsage();
                return;
            }
            try
            {
                // Only counts of 1 and 3 are accepted; two arguments or more than three fall
                // through to the usage text.
                switch (args.Length)
                {
                    case 3:
                        ClientDump(args);
                        break;
                    case 1:
                        ServerDump(args[0]);
                        break;
                    default:
                        PrintUsage();
                        break;
                }
            }
            catch (Exception e)
            {
                e.ReThrowExceptionIfFatal();
                Console.WriteLine(e);
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} [<full sis path> | <sig cache root> <FS ID> <file path>]", typeof(SignatureCacheDump).Name);
        }

        private static void ClientDump(string[] args)
        {
            var root = args[0];
            var fsId = new FileSystemId(long.Parse(args[1]));
            var filePath = args[2];

            var fs = new MountedFileSystem(new NativeFileSystem(ToolsEntryPoint.ThreadPool), root);
            // The cache location is computed from the FS ID and file path with the ".chunks"
            // extension and opened relative to the given root through MountedFileSystem.
            var cachePath = FileInfoCacheUtils.GetStoragePath(fsId, filePath, ".chunks");
            DumpCache(fs, cachePath);
        }

        private static void ServerDump(string path)
        {
            IFileSystem fs = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
            DumpCache(fs, path + ":HashCache");

        }

        private static void DumpCache(IFileOpener fs, string path)
        {
            using (var stream = fs.OpenFileRead(new FileProperties { path = path }))
            {
                // A stream that fails validation aborts with an ApplicationException, which Main
                // catches and prints.
                if (!SignatureCacheHashEnumeratorUtils.ValidateStream(stream))
                {
                    throw new ApplicationException("Sig cache not valid!");
                }
                foreach (var chunk in EnumerateFromCache(stream))
                {
                    Console.WriteLine(chunk);
                }
            }
        }

        private static IEnumerable<ChunkInfo> EnumerateFromCache(IFileStream stream)
        {
            var decoder = new ChunkInfoDecoder();
            // The stream is read in 1 MiB blocks; after each block the decoder is drained until
            // GetNextChunkInfo returns null, and reading stops once Read returns zero or less.
            var buf = new byte[1024 * 1024];
            while (true)
            {
                var read = stream.Read(buf, 0, buf.Length);
                if (read <= 0) break;
                decoder.SupplyBlock(buf, 0, read);

                ChunkInfo chunk;
                while ((chunk = decoder.GetNextChunkInfo()) != null)
                {
                    yield return chunk;
                }
            }
        }
    }
}
