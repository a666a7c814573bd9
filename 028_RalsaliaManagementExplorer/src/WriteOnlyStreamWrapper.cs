using System;
using System.IO;

namespace Ralsalia.Common.FileSystem
{
    /// <summary>
    /// Shows a stream as write-only and forward-only, so that a writer such as a zip stream writes
    /// straight through without reading back or seeking. Closing the wrapper leaves the inner
    /// stream open.
    /// </summary>
    public class WriteOnlyStreamWrapper : Stream
    {
        private readonly Stream innerStream;
        private long position;

        public WriteOnlyStreamWrapper(Stream innerStream)
        {
            this.innerStream = innerStream;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            innerStream.Write(buffer, offset, count);
            position += count;
        }

        public override void Flush()
        {
            innerStream.Flush();
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get { return position; }
        }

        /// <summary>
        /// The bytes written through this wrapper.
        /// </summary>
        public override long Position
        {
            get { return position; }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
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
