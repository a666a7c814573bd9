using System;
using System.IO;

namespace Ralsalia.Common.FileSystem
{
    /// <summary>
    /// Presents an IFileStream as a System.IO.Stream, so readers, writers and serializers can use
    /// it. Disposing the wrapper disposes the file stream.
    /// </summary>
    public class StreamWrapper : Stream
    {
        private readonly IFileStream innerStream;

        public StreamWrapper(IFileStream innerStream)
        {
            this.innerStream = innerStream;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get { return innerStream.Length; }
        }

        public override long Position
        {
            get { return innerStream.Position; }
            set { innerStream.Seek(value); }
        }

        public override void Flush()
        {
            innerStream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return innerStream.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            innerStream.Write(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Current:
                    offset += innerStream.Position;
                    break;
                case SeekOrigin.End:
                    offset += innerStream.Length;
                    break;
            }

            innerStream.Seek(offset);
            return offset;
        }

        public override void SetLength(long value)
        {
            innerStream.SetLength(value);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                innerStream.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
