using System;
using System.IO;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.FileSystem
{
    /// <summary>
    /// An IFileStream over a .NET FileStream, used where files are not read through overlapped
    /// native I/O. Asynchronous reads and writes complete through the FileStream's own callbacks.
    /// </summary>
    public class ManagedFileStream : IFileStream
    {
        private readonly string path;
        private readonly FileStream file;

        public ManagedFileStream(string path, FileStream file)
        {
            this.path = path;
            this.file = file;
        }

        public void BeginRead(byte[] buffer, int offset, int count, FileIoEventHandler onReadComplete, object cookie)
        {
            file.BeginRead(buffer, offset, count, result => Complete(result, onReadComplete, buffer, cookie, true), null);
        }

        public void BeginWrite(byte[] buffer, int offset, int count, FileIoEventHandler onWriteComplete, object cookie)
        {
            file.BeginWrite(buffer, offset, count, result => Complete(result, onWriteComplete, buffer, cookie, false), count);
        }

        private void Complete(IAsyncResult result, FileIoEventHandler handler, byte[] buffer, object cookie, bool read)
        {
            int byteCount;
            IoStatus status = IoStatus.Success;
            try
            {
                if (read)
                {
                    byteCount = file.EndRead(result);
                }
                else
                {
                    file.EndWrite(result);
                    byteCount = (int)result.AsyncState;
                }
            }
            catch (IOException)
            {
                byteCount = 0;
                status = IoStatus.IoError;
            }

            handler(this, status, buffer, byteCount, cookie);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            file.Write(buffer, offset, count);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return file.Read(buffer, offset, count);
        }

        public void Seek(long offset)
        {
            file.Seek(offset, SeekOrigin.Begin);
        }

        public void Lock(long offset, long len)
        {
            file.Lock(offset, len);
        }

        public void Unlock(long offset, long len)
        {
            file.Unlock(offset, len);
        }

        public void Flush()
        {
            file.Flush();
        }

        public void Close()
        {
            Dispose();
        }

        public void Close(Action<IoStatus> onCloseStreamComplete)
        {
            Dispose();
            onCloseStreamComplete(IoStatus.Success);
        }

        public string Path
        {
            get { return path; }
        }

        public long Length
        {
            get { return file.Length; }
        }

        public long Position
        {
            get { return file.Position; }
        }

        public void SetMetadata(MetaData metaData)
        {
            throw new NotSupportedException();
        }

        public void SetLength(long length)
        {
            file.SetLength(length);
        }

        /// <summary>
        /// Like NativeFileStream, hints are ignored and no signature is kept.
        /// </summary>
        public void SetHints(FileStreamFlags flags)
        {
        }

        public FileStreamFlags GetHints()
        {
            return FileStreamFlags.None;
        }

        public Signature Signature
        {
            get { return default(Signature); }
        }

        public void SetSignature(Signature sig)
        {
        }

        public void Dispose()
        {
            file.Dispose();
        }
    }
}
