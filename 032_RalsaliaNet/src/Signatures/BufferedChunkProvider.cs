using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Net.ChunkStore;

namespace Ralsalia.Net.Signatures
{
    /// <summary>
    /// The obsolete cache chunk hash enumerator module
    /// </summary>
    public class SignatureCacheChunkHashEnumerator
    {
        /// <summary>
        /// Shared by all enumerations; trace output only.
        /// </summary>
        private static readonly ILogger logger =
           LogFactory.GetLogger(typeof(SignatureCacheChunkHashEnumerator));

        /// <summary>
        /// Read buffer size for decoding the cache stream, 65536 bytes (1 &lt;&lt; 16) unless
        /// "ioBlockSize" is configured.
        /// </summary>
        private static readonly int ioBlockSize =
            Common.ConfigEnvironments.ConfigEnvironment.GetConfigNumericInt("ioBlockSize", 1 << 16);

        /// <summary>
        /// Yields chunks from the first path that works: a valid cache, then a fresh split that is
        /// also written to a new cache, then a plain split with no cache. The paths run lazily, as
        /// the caller iterates.
        /// </summary>
        public static IEnumerable<ChunkInfo> EnumerateHashes(
            IHashEnumeratorFileAccess fileAccess, string path, INetEnvironment netEnvironment)
        {
            logger.TraceFormat("Enumerating chunks for {0}", path);

            // try reusing the old chunks, if they are readable and
            // valid use the indents from the cache, otherwise create
            // them using the chunk splitter instance
            using (IFileStream inputStream = SignatureCacheHashEnumeratorUtils.TryGettingCachedStream(fileAccess, path))
            {
                // ValidateStream consumes the leading marker byte, so EnumerateFromCache starts
                // reading right after it.
                if (inputStream != null && SignatureCacheHashEnumeratorUtils.ValidateStream(inputStream))
                {
                    logger.TraceFormat("Found cached chunks for {0}", path);

                    foreach (ChunkInfo chunk in EnumerateFromCache(inputStream))
                    {
                        yield return chunk;
                    }

                    // A valid cache ends the enumeration; the file data is never opened on this
                    // path.
                    yield break;
                }
            }

            logger.TraceFormat("Creating cached chunks for {0}", path);
            
            // prepare the output cache stream
            using (IFileStream inputStream = fileAccess.OpenDataStream(path))
            {
                if (inputStream == null)
                {
                    // We assume that we got a directory, so our attempt to use the
                    // OpenData method will fail...
                    throw new FileNotFoundException("File not found", path);
                }

                // Taken before splitting, so an empty file can be told apart from a split that
                // produced nothing.
                long inputSize = inputStream.Length;

                // A null result means no cache can be written; control then falls through to the
                // plain split below, which reopens the data stream.
                IFileStream outputStream = SignatureCacheHashEnumeratorUtils.CreateOutputStream(fileAccess, path);

                // if there is an open cache output file, use it
                if (outputStream != null)
                {
                    using (SignatureCacheChunkToChunkEncoder encoder = new SignatureCacheChunkToChunkEncoder(outputStream))
                    {
                        // if nothing was read(due to error or empty file), 
                        // there nothing to be cached
                        int count = 0;

                        // let the splitter decide when single chunks are over
                        foreach (ChunkInfo chunk in EnumerateFromStream(inputStream, netEnvironment))
                        {
                            // Each chunk is encoded before it is handed out. If the caller stops
                            // iterating early, CompleteStream is never reached and the cache is
                            // left unfinished.
                            encoder.ProcessChunk(chunk);

                            ++count;
                            yield return chunk;
                        }

                        // Only logged when the loop runs to the end.
                        logger.TraceFormat("{0} chunks read from stream {1}", count, path);

                        // if chunks were read or the input was empty, 
                        // flush remaining bytes into cache file
                        if (inputSize == 0 || count > 0)
                        {
                            // Skipped for a non-empty file that yielded no chunks, so such a cache
                            // is never completed.
                            encoder.CompleteStream();
                        }
                    }

                    yield break;
                }
            }

            // Reached only when CreateOutputStream returned null.
            logger.TraceFormat("Not using cached chunks for {0}", path);

            // initiate chunk generation based on the stream data
            using (IFileStream inputStream = fileAccess.OpenDataStream(path))
            {
                if (inputStream == null)
                {
                    throw new IOException("File not found");
                }

                foreach (ChunkInfo chunk in EnumerateFromStream(inputStream, netEnvironment))
                {
                    yield return chunk;
                }
            }
        }

        private static IEnumerable<ChunkInfo> EnumerateFromStream(IFileStream stream, INetEnvironment netEnvironment)
        {
            IChunkSplitter splitter = netEnvironment.CreateChunkSplitter();

            return splitter.EnumerateHashes(stream);
        }

        /// <summary>
        /// Expects the stream to be positioned past the marker byte. The decoder keeps partial
        /// chunk data between blocks, so a chunk may span two reads.
        /// </summary>
        public static IEnumerable<ChunkInfo> EnumerateFromCache(IFileStream stream)
        {
            ChunkInfoDecoder decoder = new ChunkInfoDecoder();
            byte[] block = new byte[ioBlockSize];

            int size;

            while ((size = stream.Read(block, 0, block.Length)) > 0)
            {
                decoder.SupplyBlock(block, 0, size);

                ChunkInfo chunk;

                while ((chunk = decoder.GetNextChunkInfo()) != null)
                {
                    yield return chunk;
                }
            }
        }
    }

    /// <summary>
    /// Obsolete hash enumarutor utils
    /// </summary>
    public class SignatureCacheHashEnumeratorUtils
    {
        private static readonly ILogger logger =
           LogFactory.GetLogger(typeof(SignatureCacheHashEnumeratorUtils));

        public static IFileStream TryGettingCachedStream(IHashEnumeratorFileAccess fileAccess, string path)
        {
            try
            {
                // try getting cache, will fail if not exists
                return fileAccess.OpenCacheStream();
            }
            catch (Exception ex)
            {
                // Fatal exceptions propagate; any other failure is logged and treated as "no
                // cache".
                Common.Exceptions.ExceptionUtils.ReThrowExceptionIfFatal(ex);

                logger.Trace(string.Format("Unable to open cached chunks for {0}", path), ex);
            }

            return null;
        }

        /// <summary>
        /// Returns true only if the first byte is exactly 1. It advances the stream by one byte
        /// whatever the result, and an empty stream fails.
        /// </summary>
        public static bool ValidateStream(IFileStream stream)
        {
            if (stream == null)
            {
                return false;
            }

            byte[] firstByte = new byte[1];
            int res = stream.Read(firstByte, 0, firstByte.Length);

            return res == firstByte.Length && firstByte[0] == 1;
        }

        /// <summary>
        /// Returns null instead of throwing on non-fatal errors, and the caller then falls back to
        /// splitting without a cache.
        /// </summary>
        public static IFileStream CreateOutputStream(IHashEnumeratorFileAccess fileAccess, string path)
        {
            try
            {
                return fileAccess.CreateCacheStream();
            }
            catch (Exception ex)
            {
                Common.Exceptions.ExceptionUtils.ReThrowExceptionIfFatal(ex);

                logger.Trace(string.Format("Failed to creating block cache for {0}", path), ex);
            }
            return null;
        }
    }
}
