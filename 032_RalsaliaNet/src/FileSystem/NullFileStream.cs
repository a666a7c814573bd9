/*
 * Implements IFileStream as a sink with no storage: writes are accepted and discarded, reads
 * return no bytes, length and position stay zero, and the signature is the null signature. The
 * asynchronous operations finish synchronously by calling their callback on the caller's thread
 * before they return. GetHints is virtual and reports delete-on-close, so a subclass can report a
 * different hint.
 */
using System;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.FileSystem
{
    /// <summary>
    /// This stream always reads 0s and quietly consumes writes
    /// </summary>
    public class NullFileStream : IFileStream
    {
        private readonly string path;

        public NullFileStream(String path)
        {
            this.path = path;
        }

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion

        #region IFileStream Members

        public void BeginRead(Byte[] buffer, Int32 offset, Int32 count, FileIoEventHandler onReadComplete, Object cookie)
        {
            // Reports success with a byte count of 0 and leaves the buffer untouched, so the
            // caller sees the end of the data straight away.
            onReadComplete(this, IoStatus.Success, buffer, 0, cookie);
        }

        public void BeginWrite(Byte[] buffer, Int32 offset, Int32 count, FileIoEventHandler onWriteComplete, Object cookie)
        {
            // Reports the full count as written, so the caller treats the write as complete.
            onWriteComplete(this, IoStatus.Success, buffer, count, cookie);
        }

        public void Write(Byte[] buffer, Int32 offset, Int32 count)
        {
        }

        public Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
        {
            // Returning 0 means no bytes were read, and the buffer is left unchanged.
            return 0;
        }

        public void Seek(Int64 offset)
        {
        }

        public void Lock(Int64 offset, Int64 len)
        {
        }

        public void Unlock(Int64 offset, Int64 len)
        {
        }

        public void Flush()
        {
        }

        public void Close()
        {
        }

        public String Path
        {
            get { return path; }
        }

        public Int64 Length
        {
            get { return 0; }
        }

        public Int64 Position
        {
            get { return 0; }
        }

        public void SetMetadata(MetaData meta)
        {
        }

        public void SetLength(Int64 length)
        {
        }

        public void SetHints(FileStreamFlags flags)
        {
        }

        public virtual FileStreamFlags GetHints()
        {
            return FileStreamFlags.HintDeleteOnClose;
        }

        public Signature Signature
        {
            get { return Signature.NullSignature; }
        }

        public void SetSignature(Signature sig)
        {
        }

        /// <summary>
        /// Calls the synchronous Close, which does nothing, then reports success at once.
        /// </summary>
        public void Close(Action<IoStatus> onCloseStreamComplete)
        {
            Close();
            onCloseStreamComplete(IoStatus.Success);
        }

        #endregion
    }
}
