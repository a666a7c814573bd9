using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Ralsalia.Common.DataStructures
{
    /// <summary>
    /// An in-memory pipe between one writer and one reader on different threads. A writer waits
    /// while MaxBufferLength bytes are waiting to be read. While BlockLastReadBuffer is set, a
    /// reader waits until it can fill its whole request (or the most the pipe can hold); once it is
    /// cleared, a read returns what there is, and 0 at the end. After NotifyOfReadEnd, writes are
    /// dropped and nobody waits.
    /// </summary>
    public class MemoryPipeStream : Stream
    {
        private readonly object padlock = new object();
        private readonly Queue<byte[]> chunks = new Queue<byte[]>();
        private int headOffset;
        private long buffered;
        private long written;
        private long read;
        private bool readEnded;
        private bool blockLastReadBuffer;

        public MemoryPipeStream()
        {
            MaxBufferLength = long.MaxValue;
        }

        public long MaxBufferLength { get; set; }

        public bool BlockLastReadBuffer
        {
            get { return blockLastReadBuffer; }
            set
            {
                lock (padlock)
                {
                    blockLastReadBuffer = value;
                    Monitor.PulseAll(padlock);
                }
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (padlock)
            {
                while (blockLastReadBuffer && !readEnded && buffered < Math.Min(count, MaxBufferLength))
                {
                    Monitor.Wait(padlock);
                }

                int total = 0;
                while (total < count && chunks.Count > 0)
                {
                    byte[] head = chunks.Peek();
                    int n = Math.Min(count - total, head.Length - headOffset);
                    Buffer.BlockCopy(head, headOffset, buffer, offset + total, n);
                    total += n;
                    headOffset += n;
                    if (headOffset == head.Length)
                    {
                        chunks.Dequeue();
                        headOffset = 0;
                    }
                }

                buffered -= total;
                read += total;
                Monitor.PulseAll(padlock);
                return total;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (padlock)
            {
                while (!readEnded && buffered >= MaxBufferLength)
                {
                    Monitor.Wait(padlock);
                }

                if (readEnded || count == 0)
                {
                    return;
                }

                var chunk = new byte[count];
                Buffer.BlockCopy(buffer, offset, chunk, 0, count);
                chunks.Enqueue(chunk);
                buffered += count;
                written += count;
                Monitor.PulseAll(padlock);
            }
        }

        /// <summary>
        /// The reader is gone: what waits in the pipe is dropped, and writers stop waiting.
        /// </summary>
        public void NotifyOfReadEnd()
        {
            lock (padlock)
            {
                readEnded = true;
                chunks.Clear();
                buffered = 0;
                Monitor.PulseAll(padlock);
            }
        }

        /// <summary>
        /// Wakes a waiting reader, so that it takes what there is if BlockLastReadBuffer is cleared.
        /// </summary>
        public override void Flush()
        {
            lock (padlock)
            {
                Monitor.PulseAll(padlock);
            }
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        /// <summary>
        /// The bytes written so far.
        /// </summary>
        public override long Length
        {
            get { return written; }
        }

        /// <summary>
        /// The bytes read so far.
        /// </summary>
        public override long Position
        {
            get { return read; }
            set { throw new NotSupportedException(); }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}
