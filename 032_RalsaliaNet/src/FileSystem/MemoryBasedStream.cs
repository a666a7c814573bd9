using System;
using System.IO;
using System.Threading;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.FileSystem
{
    /// <summary>
    /// A file stream held in memory: a growing buffer with a position. Asynchronous reads and
    /// writes are done at once and their callbacks run on the thread pool, so chained callbacks do
    /// not deepen the caller's stack. Its signature is that of its content unless one is set.
    /// </summary>
    public class MemoryBasedStream : IFileStream
    {
        private readonly MemoryStream stream;
        private FileStreamFlags hints;
        private Signature? signature;

        public MemoryBasedStream()
        {
            stream = new MemoryStream();
        }

        public MemoryBasedStream(int capacity)
        {
            stream = new MemoryStream(capacity);
        }

        public MemoryBasedStream(byte[] data)
            : this(data, 0, data.Length)
        {
        }

        /// <summary>
        /// A stream over a copy of the given part of the buffer.
        /// </summary>
        public MemoryBasedStream(byte[] data, int offset, int count)
        {
            stream = new MemoryStream(count);
            stream.Write(data, offset, count);
            stream.Position = 0;
        }

        public string Path
        {
            get { return "memory"; }
        }

        public long Length
        {
            get { return stream.Length; }
        }

        public long Position
        {
            get { return stream.Position; }
        }

        public Signature Signature
        {
            get
            {
                if (signature.HasValue)
                {
                    return signature.Value;
                }
                using (var calc = new SignatureCalc())
                {
                    return calc.CalculateSignature(ToByteArray());
                }
            }
        }

        public void SetSignature(Signature sig)
        {
            signature = sig;
        }

        public void SetHints(FileStreamFlags flags)
        {
            hints = flags;
        }

        public FileStreamFlags GetHints()
        {
            return hints;
        }

        public void SetMetadata(MetaData metaData)
        {
        }

        public void SetLength(long length)
        {
            stream.SetLength(length);
        }

        public void Seek(long offset)
        {
            stream.Position = offset;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return stream.Read(buffer, offset, count);
        }

        /// <summary>
        /// The next byte, or -1 at the end.
        /// </summary>
        public int ReadByte()
        {
            return stream.ReadByte();
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
        }

        public void BeginRead(byte[] buffer, int offset, int count, FileIoEventHandler onReadComplete, object cookie)
        {
            int read = Read(buffer, offset, count);
            ThreadPool.QueueUserWorkItem(_ => onReadComplete(this, IoStatus.Success, buffer, read, cookie));
        }

        public void BeginWrite(byte[] buffer, int offset, int count, FileIoEventHandler onWriteComplete, object cookie)
        {
            Write(buffer, offset, count);
            ThreadPool.QueueUserWorkItem(_ => onWriteComplete(this, IoStatus.Success, buffer, count, cookie));
        }

        public void Lock(long offset, long len)
        {
        }

        public void Unlock(long offset, long len)
        {
        }

        public void Flush()
        {
        }

        /// <summary>
        /// The content stays readable through ToByteArray after closing.
        /// </summary>
        public void Close()
        {
        }

        public void Close(Action<IoStatus> onCloseStreamComplete)
        {
            onCloseStreamComplete(IoStatus.Success);
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// The underlying buffer; only its first Length bytes are content.
        /// </summary>
        public byte[] GetBuffer()
        {
            return stream.GetBuffer();
        }

        public byte[] ToByteArray()
        {
            return stream.ToArray();
        }
    }
}
