using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.ChunkStore;
using Xunit;

namespace Ralsalia.Net.Tests
{
    public class ChunkTests
    {
        [Fact]
        public void AShortBufferIsOneChunkSignedWithItsMd5()
        {
            ChunkInfo chunk = new ChunkSplitter().EnumerateHashes(Encoding.ASCII.GetBytes("abc")).Single();

            Assert.Equal(new Signature("900150983CD24FB0D6963F7D28E17F72"), chunk.Hash);
            Assert.Equal(0, chunk.Offset);
            Assert.Equal(3, chunk.Length);
        }

        [Fact]
        public void ABlockKeptFromThePreviousVersionIsNotSentAgain()
        {
            byte[] kept = RandomBytes(1, 256 * 1024);
            byte[] previous = RandomBytes(2, 64 * 1024).Concat(kept).ToArray();
            byte[] current = kept.Concat(RandomBytes(3, 64 * 1024)).ToArray();
            var diff = new ChunkDiff(new ChunkSplitter());

            var rebuilt = new MemoryBasedStream();
            long sent = 0;
            var source = new MemoryBasedStream(current);
            foreach (ChunkInfo chunk in diff.CreateDiff(new MemoryBasedStream(previous), new MemoryBasedStream(current)).ToList())
            {
                byte[] data = null;
                if (!chunk.IsHit)
                {
                    data = new byte[chunk.Length];
                    source.Seek(chunk.Offset);
                    source.Read(data, 0, data.Length);
                    sent += data.Length;
                }
                diff.ApplyDiffBlock(new MemoryBasedStream(previous), rebuilt, chunk, data);
            }

            Assert.Equal(current, rebuilt.ToByteArray());
            Assert.True(sent < current.Length - kept.Length / 2, "sent " + sent + " of " + current.Length);
        }

        [Fact]
        public void ABlockWrittenToAContainerIsReadBackAfterReloadingItsFile()
        {
            byte[] block = RandomBytes(4, 400);
            Signature signature = new ChunkSplitter().EnumerateHashes(block).Single().Hash;
            var file = new MemoryBasedStream();
            var writeLock = new object();

            using (ChunkStoreCacheContainer container = ChunkStoreCacheContainer.CreateNew(file, 4096, 1, writeLock, () => 0))
            {
                long sizeChange;
                Assert.Equal(AddBlockResultStatus.Success, container.AddBlock(signature, block, out sizeChange).Status);
                Assert.Equal(AddBlockResultStatus.Success, container.Flush().Status);
            }

            long loadedSize;
            ChunkStoreCacheContainer reloaded = ChunkStoreCacheContainer.LoadFromExisting(new MemoryBasedStream(file.ToByteArray()), 1, out loadedSize, writeLock, hits => { }, () => 0);
            Assert.Equal(block.Length, loadedSize);
            Assert.True(reloaded.HasBlock(signature, block.Length));
            Assert.Equal(block, reloaded.ExtractBlock(signature));
        }

        [Fact]
        public void ABlockWhoseFlushFailedAtTheIndexWriteIsWrittenByTheNextFlush()
        {
            byte[] block = RandomBytes(6, 400);
            Signature signature = new ChunkSplitter().EnumerateHashes(block).Single().Hash;
            var file = new FailingWriteStream();
            var writeLock = new object();

            using (ChunkStoreCacheContainer container = ChunkStoreCacheContainer.CreateNew(file, 4096, 1, writeLock, () => 0))
            {
                long sizeChange;
                container.AddBlock(signature, block, out sizeChange);
                // The header write of the flush passes, the index write after it fails.
                file.FailingWrite = 2;
                Assert.Equal(AddBlockResultStatus.Failure, container.Flush().Status);
                Assert.Equal(AddBlockResultStatus.Success, container.Flush().Status);
            }

            long loadedSize;
            ChunkStoreCacheContainer reloaded = ChunkStoreCacheContainer.LoadFromExisting(new MemoryBasedStream(file.ToByteArray()), 1, out loadedSize, writeLock, hits => { }, () => 0);
            Assert.Equal(block, reloaded.ExtractBlock(signature));
        }

        [Fact]
        public void ABlockWhoseBytesInThePreviousVersionNoLongerMatchItsSignatureIsNotHandedOut()
        {
            byte[] block = RandomBytes(5, 400);
            Signature signature;
            using (var calc = new SignatureCalc())
            {
                signature = calc.CalculateSignature(block);
            }
            byte[] changed = (byte[])block.Clone();
            changed[0] ^= 0xFF;
            var chunk = new ChunkInfo(signature, 0, block.Length, false);
            var store = new FileStreamBasedChunkStore(new[] { chunk }, new MemoryBasedStream(changed), null, 0, null);

            Assert.Null(store.TryGetBlockData(chunk).Data);
        }

        private sealed class FailingWriteStream : MemoryBasedStream, IFileStream
        {
            /// <summary>The number of the next write that throws, counted from 1; 0 for none.</summary>
            public int FailingWrite { get; set; }

            void IFileStream.Write(byte[] buffer, int offset, int count)
            {
                if (FailingWrite > 0 && --FailingWrite == 0)
                    throw new IOException("disk full");
                Write(buffer, offset, count);
            }
        }

        private static byte[] RandomBytes(int seed, int size)
        {
            var bytes = new byte[size];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }
    }
}
