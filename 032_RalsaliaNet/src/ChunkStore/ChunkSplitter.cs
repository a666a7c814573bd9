using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.FingerPrint;

namespace Ralsalia.Net.ChunkStore
{
    /// <summary>
    /// Splits input into content-defined chunks. A chunk ends when the rolling fingerprint matches
    /// BreakpointValue after at least MinChunkSize bytes, or when it reaches MaxChunkSize bytes.
    /// Inserting bytes in the input therefore only moves nearby boundaries.
    /// </summary>
    public class ChunkSplitter : IChunkSplitter
    {
        /// <summary>
        /// Chunk min size
        /// </summary>
        private readonly int MinChunkSize;

        /// <summary>
        /// Chunk max size
        /// </summary>
        private readonly int MaxChunkSize;

        /// <summary>
        /// fingerprint bits to test for 
        /// </summary>
        private readonly int FPBits;

        /// <summary>
        /// fingerprint value to break on
        /// </summary>
        private readonly int BreakpointValue;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ChunkSplitter));

        /// <summary>
        /// Constructor
        /// </summary>
        public ChunkSplitter()
            : this(512, 65536, 12, 503)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="minChunkSize">Chunk min size</param>
        /// <param name="maxChunkSize">Chunk max size</param>
        /// <param name="fpBits">fingerprint bits to test for</param>
        /// <param name="breakpointValue">fingerprint value to break on</param>
        public ChunkSplitter(int minChunkSize, int maxChunkSize, int fpBits, int breakpointValue)
            : base()
        {
            this.MinChunkSize = minChunkSize;
            this.MaxChunkSize = maxChunkSize;
            this.FPBits = fpBits;
            this.BreakpointValue = breakpointValue;
        }

        /// <summary>
        /// Wraps the array in a memory stream. The stream overload closes it once the enumeration
        /// has run to the end.
        /// </summary>
        public IEnumerable<ChunkInfo> EnumerateHashes(byte[] data)
        {
            MemoryBasedStream stream = new MemoryBasedStream(data);
            return EnumerateHashes(stream);
        }

        /// <summary>
        /// Returns the hashes of the chunks as an enumerable
        /// </summary>
        /// <param name="inputStream">Input data</param>
        /// <returns></returns>
        public IEnumerable<ChunkInfo> EnumerateHashes(IFileStream inputStream)
        {
            // The read buffer size comes from configuration and is independent of the chunk size
            // limits.
            int bufferSize = ConfigEnvironment.GetConfigNumericInt("ioBlockSize", 65536);
            byte[] inputBuffer = new byte[bufferSize];
            int pos = 0;
            int end = 0;

            // One buffer is reused for every chunk. chunkPos never passes MaxChunkSize because a
            // chunk is cut at exactly that length, so MinChunkSize must not exceed MaxChunkSize.
            byte[] chunkBuffer = new byte[MaxChunkSize];

            IFingerPrint fp = null;
            long startOffset = 0;
            int chunkPos = 0;

            int inputByte = FileSystemCommonBase.ReadBufferedByte(inputStream, inputBuffer, ref pos, ref end);
            while(inputByte != -1)
            {
                chunkBuffer[chunkPos++] = (byte)inputByte;

                if (chunkPos >= MinChunkSize)
                {
                    if (fp == null)
                    {
                        // The fingerprint is first built over the bytes gathered so far. After
                        // that it is rolled one byte at a time.
                        fp = new SimpleRabinFingerPrint(chunkBuffer, 0, chunkPos);
                    }
                    else
                    {
                        fp.Roll((byte)inputByte);
                    }

                    if (fp.MatchesBreakpoint(BreakpointValue, FPBits)
                        || chunkPos == MaxChunkSize)
                    {
                        // The hash is computed before yielding, so the returned ChunkInfo keeps no
                        // reference to the shared buffer that the next chunk overwrites.
                        yield return CreateChunkInfo(chunkBuffer, chunkPos, startOffset);

                        // Dropping the fingerprint means the next chunk again waits MinChunkSize
                        // bytes before it can break. With the defaults (512/65536), no chunk
                        // before the last is shorter than 512 bytes.
                        fp = null;

                        // If the first breakpoint hits at 700 bytes, the second chunk starts at
                        // offset 700.
                        startOffset += chunkPos;
                        chunkPos = 0;
                    }
                }

                inputByte = FileSystemCommonBase.ReadBufferedByte(inputStream, inputBuffer, ref pos, ref end);
            }

            // Last chunk
            if (chunkPos != 0)
            {
                // The trailing chunk may be shorter than MinChunkSize. Empty input yields no
                // chunks at all.
                yield return CreateChunkInfo(chunkBuffer, chunkPos, startOffset);
            }

            // This runs only after the caller has consumed every chunk.
            inputStream.Close();
        }

        /// <summary>
        /// Calculates the chunk hash and generates the output
        /// </summary>
        /// <param name="chunkBuffer">A buffer containing the chunk data</param>
        /// <param name="chunkLength">Valid data length in <c>chunkBuffer</c></param>
        /// <param name="chunkOffset">The offset of the chunk inside the file</param>
        /// <returns>The chunk info object</returns>
        private static ChunkInfo CreateChunkInfo(byte[] chunkBuffer, int chunkLength, long chunkOffset)
        {
            using (SignatureCalc sig = new SignatureCalc())
            {
                Signature hash = sig.CalculateSignature(chunkBuffer, 0, chunkLength);
                return new ChunkInfo(hash, chunkOffset, chunkLength, false);
            }
        }
    }
}
