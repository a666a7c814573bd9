/*
 * Produces the block list of a file, preferring a cached copy and otherwise splitting the file's
 * data and caching the result as it goes. EnumerateHashes tries three routes in order. It first
 * decodes a valid cached stream. If there is none, it splits the data while an encoder writes each
 * block to a new cache file. If no output stream can be created, it splits the data without
 * caching. Splitting also computes the content signature, and after the last block it records that
 * signature and the file length in the environment's file info cache. All methods are iterators,
 * so nothing runs until the caller enumerates.
 */
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.ChunkStore;

namespace Ralsalia.Net.Signatures
{
    /// <summary>
    /// Yields a collection of data store block hashes (and data store locations).
    /// </summary>
    public class SignatureCacheBlockHashEnumerator
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(SignatureCacheBlockHashEnumerator));
        /// <summary>
        /// The size of each stream read comes from configuration, with 65536 as the default.
        /// </summary>
        private static readonly int ioBlockSize = ConfigEnvironment.GetConfigNumericInt("ioBlockSize", 65536);

        /// <summary>
        /// Enumerates the blocks of a file, from the cache if a valid entry exists, otherwise by calculating them.
        /// </summary>
        public static IEnumerable<BlockInfo> EnumerateHashes(IHashEnumeratorFileAccess fileAccess, string path,
                                                             INetEnvironment netEnvironment)
        {
            logger.VerboseFormat("Enumerating blocks for {0}", path);

            using (IFileStream stream = SignatureCacheHashEnumeratorUtils.TryGettingCachedStream(fileAccess, path))
            {
                // A stream that exists but fails validation is closed by the using block, and the
                // method falls through to rebuilding the cache.
                if (stream != null && SignatureCacheHashEnumeratorUtils.ValidateStream(stream))
                {
                    logger.VerboseFormat("Found cached blocks for {0}", path);
                    foreach (BlockInfo blockInfo in EnumerateFromCache(stream))
                    {
                        yield return blockInfo;
                    }

                    // Stopping here keeps the rebuild routes below from running after a cached
                    // enumeration.
                    yield break;
                }
            }

            logger.VerboseFormat("Creating block cache for {0}", path);
            using (IFileStream dataStream = fileAccess.OpenDataStream(path))
            {
                if (dataStream == null)
                {
                    throw new IOException("File not found");
                }

                // The output stream is created only after the data stream opens. If it is null,
                // the data stream is closed and then reopened below for the uncached route.
                IFileStream outputStream = SignatureCacheHashEnumeratorUtils.CreateOutputStream(fileAccess, path);
                if (outputStream != null)
                {
                    // The encoder's constructor marks the new cache file invalid, and
                    // CompleteStream marks it valid only after the last block. A caller that stops
                    // enumerating early therefore leaves a file whose header still reads invalid.
                    using (var streamEncoder = new SignatureCacheBlockToBlockEncoder(outputStream))
                    {
                        foreach (BlockInfo blockInfo in
                            EnumerateAndStoreFileSignature(fileAccess.FileSystemId, path, dataStream,
                                                           netEnvironment))
                        {
                            // Each block is written to the cache before it is handed to the
                            // caller.
                            streamEncoder.ProcessBlock(blockInfo);
                            yield return blockInfo;
                        }

                        streamEncoder.CompleteStream();
                    }

                    yield break;
                }
            }

            logger.VerboseFormat("Not using block store cache for {0}", path);
            using (IFileStream dataStream2 = fileAccess.OpenDataStream(path))
            {
                if (dataStream2 == null)
                {
                    throw new FileNotFoundException("File not found");
                }

                foreach (BlockInfo blockInfo in
                    EnumerateAndStoreFileSignature(fileAccess.FileSystemId, path, dataStream2,
                                                   netEnvironment))
                {
                    yield return blockInfo;
                }
            }
        }

        private static IEnumerable<BlockInfo> EnumerateAndStoreFileSignature(FileSystemId fileSystemId, string path, IFileStream stream,
                                                                             INetEnvironment netEnvironment)
        {
            IStatefulBlockSplitter blockSplitter = netEnvironment.CreateStatefulBlockSplitter();
            var signatureCalc = new SignatureCalc();
            var block = new byte[ioBlockSize];
            int size;

            // Every byte feeds both the signature and the splitter. GetNextBlock(false) returns
            // only the blocks completed so far and returns null when more data is needed.
            while ((size = stream.Read(block, 0, block.Length)) > 0)
            {
                signatureCalc.ProcessBlock(block, 0, size);

                blockSplitter.SupplyBlock(block, 0, size);
                BlockInfo blockInfo;
                while ((blockInfo = blockSplitter.GetNextBlock(false)) != null)
                {
                    yield return blockInfo;
                }
            }
            BlockInfo info;
            // At the end of the stream, GetNextBlock(true) releases the trailing partial block.
            while ((info = blockSplitter.GetNextBlock(true)) != null)
            {
                yield return info;
            }

            Signature dataSignature = signatureCalc.FinishCalculation();

            // This runs only when the enumeration reaches its end, so stopping early records no
            // signature or length.
            netEnvironment.FileInfoCache.SetFileDataInfo(fileSystemId, path, dataSignature, stream.Length);
        }

        private static IEnumerable<BlockInfo> EnumerateFromCache(IFileStream stream)
        {
            var decoder = new BlockInfoDecoder();
            var block = new byte[ioBlockSize];
            int size;

            while ((size = stream.Read(block, 0, block.Length)) > 0)
            {
                decoder.SupplyBlock(block, 0, size);

                BlockInfo info;
                while ((info = decoder.GetNextBlockInfo()) != null)
                {
                    yield return info;
                }
            }
        }
    }
}
