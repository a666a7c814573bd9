using System;
using System.IO;
using System.IO.Compression;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// A deflate stream that counts the uncompressed bytes passed through it; Length is that count,
    /// so a reader can tell how large the inflated data was.
    /// </summary>
    public class CountableDeflateStream : Stream
    {
        private readonly DeflateStream inner;
        private long count;

        public CountableDeflateStream(Stream stream, CompressionMode mode, bool leaveOpen)
        {
            inner = new DeflateStream(stream, mode, leaveOpen);
        }

        public override bool CanRead { get { return inner.CanRead; } }

        public override bool CanSeek { get { return false; } }

        public override bool CanWrite { get { return inner.CanWrite; } }

        public override long Length { get { return count; } }

        public override long Position
        {
            get { return count; }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int size)
        {
            int read = inner.Read(buffer, offset, size);
            count += read;
            return read;
        }

        public override void Write(byte[] buffer, int offset, int size)
        {
            inner.Write(buffer, offset, size);
            count += size;
        }

        public override void Flush()
        {
            inner.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
