/*
 * Splits a byte stream, supplied in pieces, into content-defined chunks. SupplyBlock appends bytes
 * to a work stream. Each GetNextChunk call resumes scanning where the last one stopped, copies
 * bytes into the chunk buffer, and cuts a chunk when the Rabin fingerprint matches the breakpoint
 * or the maximum size is reached. A partial chunk and its fingerprint survive between calls, so
 * cut points do not depend on how the input was divided into blocks.
 */
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.FingerPrint;

namespace Ralsalia.Net.ChunkStore
{
    public class StatefulChunkSplitter : IStatefulChunkSplitter
    {
        private readonly int BreakpointValue;
        private readonly int FPBits;
        private readonly int MinChunkSize;
        private readonly int MaxChunkSize;
        private readonly int ioBlockSize;

        private readonly byte[] chunkBuffer;

        private int chunkPos;
        private IFingerPrint fp;
        /// <summary>
        /// Absolute offset of the current chunk's first byte across all supplied data. Each
        /// returned chunk advances it by its length.
        /// </summary>
        private long startOffset;
        private int workStreamOffset;
        private MemoryBasedStream workStream;

        /// <summary>
        /// Defaults: chunks of 512 to 65536 bytes, 12 fingerprint bits and breakpoint value 503.
        /// </summary>
        public StatefulChunkSplitter()
            : this(512, 65536, 12, 503)
        {
        }

        public StatefulChunkSplitter(int minChunkSize, int maxChunkSize, int fpBits, int breakpointValue)
        {
            MinChunkSize = minChunkSize;
            MaxChunkSize = maxChunkSize;
            FPBits = fpBits;
            BreakpointValue = breakpointValue;
            ioBlockSize = ConfigEnvironment.GetConfigNumericInt("ioBlockSize", 65536);

            chunkBuffer = new byte[MaxChunkSize];
            chunkPos = 0;
            fp = null;
            startOffset = 0;
            workStreamOffset = 0;
            workStream = new MemoryBasedStream();
        }

        public void SupplyBlock(byte[] block)
        {
            SupplyBlock(block, 0, block.Length);
        }

        public void SupplyBlock(byte[] block, int offset, int length)
        {
            workStream.Write(block, offset, length);
        }

        public ChunkInfo GetNextChunk(bool force)
        {
            var listenStream = new MemoryBasedStream(workStream.GetBuffer(), workStreamOffset, (int) workStream.Length - workStreamOffset);
            var currByte = listenStream.ReadByte();
            while (currByte != -1)
            {
                chunkBuffer[chunkPos++] = (byte) currByte;
                workStreamOffset++;
                if (chunkPos >= MinChunkSize)
                {
                    // The first fingerprint is built over all bytes collected once the minimum
                    // size is reached. Each later byte rolls it one step.
                    if (fp == null)
                    {
                        fp = new SimpleRabinFingerPrint(chunkBuffer, 0, chunkPos);
                    }
                    else
                    {
                        fp.Roll((byte) currByte);
                    }

                    // chunkBuffer holds MaxChunkSize bytes, and the size cut keeps chunkPos within
                    // it.
                    if (fp.MatchesBreakpoint(BreakpointValue, FPBits) || chunkPos == MaxChunkSize)
                    {
                        SwapWorkStreamIfNeeded();
                        return GetCurrentAndMoveNext();
                    }
                }

                currByte = listenStream.ReadByte();
            }

            SwapWorkStreamIfNeeded();

            // Without force, a trailing partial chunk stays buffered for the next call. With
            // force, it is returned as a shorter final chunk.
            if (force && chunkPos > 0)
            {
                return GetCurrentAndMoveNext();
            }

            return null;
        }

        private ChunkInfo GetCurrentAndMoveNext()
        {
            using (var calc = new SignatureCalc())
            {
                var sig = calc.CalculateSignature(chunkBuffer, 0, chunkPos);
                var newChunkInfo = new ChunkInfo(sig, startOffset, chunkPos, false);
                fp = null;
                startOffset += chunkPos;
                chunkPos = 0;

                return newChunkInfo;
            }
        }

        /// <summary>
        /// Keeps the work stream from growing without bound. When every byte has been consumed it
        /// starts fresh. Once more than twice MaxChunkSize bytes have been consumed, the unread
        /// tail is copied to a new stream. Example with the default maximum: offset 140000 exceeds
        /// 131072, so only the bytes from 140000 on are kept.
        /// </summary>
        private void SwapWorkStreamIfNeeded()
        {
            if (workStreamOffset == (int) workStream.Length)
            {
                workStream = new MemoryBasedStream();
                workStreamOffset = 0;
                return;
            }

            if (workStreamOffset > 2*MaxChunkSize)
            {
                var tmp = new MemoryBasedStream();
                tmp.Write(workStream.GetBuffer(), workStreamOffset, (int) workStream.Length - workStreamOffset);
                workStream = tmp;
                workStreamOffset = 0;
            }
        }
    }
}
