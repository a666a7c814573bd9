/*
 * Wraps another file stream so that data written is encoded and data read is decoded with the PST
 * data encoder. Writes encode a copy of the caller's buffer and pass that copy to the inner
 * stream, leaving the caller's data as it was. Reads fill the caller's buffer from the inner
 * stream and then overwrite the bytes read with their decoded form. The Begin methods run the
 * synchronous operation and call the callback before returning, with a success status. Seek,
 * Flush, Length, Close and Dispose go straight to the inner stream.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Desktop.Service
{
    public class EncodedPstFileStream : IFileStream
    {
        private readonly IFileStream innerFileStream;

        public EncodedPstFileStream(IFileStream fileStream)
        {
            innerFileStream = fileStream;
        }

        public void Dispose()
        {
            innerFileStream.Dispose();
        }

        /// <summary>
        /// The callback runs on the caller's thread before BeginRead returns, with the count that
        /// Read gave back. If Read throws, the exception propagates and the callback is not called.
        /// </summary>
        public void BeginRead(byte[] buffer, int offset, int count, FileIoEventHandler onReadComplete, object cookie)
        {
            var readCount = Read(buffer, offset, count);
            onReadComplete.Invoke(this, IoStatus.Success, buffer, readCount, cookie);
        }

        public void BeginWrite(byte[] buffer, int offset, int count, FileIoEventHandler onWriteComplete, object cookie)
        {
            Write(buffer, offset, count);
            // The callback reports the requested count, since the inner Write gives back no count.
            onWriteComplete.Invoke(this, IoStatus.Success, buffer, count, cookie);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            // The whole buffer is cloned and encoded, and the inner stream is then given the
            // offset and count range of that encoded copy.
            var cloneBuffer = (byte[]) buffer.Clone();
            PstDataEncoder.EncryptDataBlocks(cloneBuffer);
            innerFileStream.Write(cloneBuffer, offset, count);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            var res = innerFileStream.Read(buffer, offset, count);
            // Decoding runs on a copy of the whole buffer, and only the bytes actually read are
            // copied back into the caller's buffer.
            var cloneBuffer = (byte[]) buffer.Clone();
            PstDataEncoder.DecryptDataBlocks(cloneBuffer);
            // When the inner read returns zero or less, the caller's buffer is left as the inner
            // stream left it.
            if (res > 0)
                Array.Copy(cloneBuffer, offset, buffer, offset, res);
            return res;
        }

        public void Seek(long offset)
        {
            innerFileStream.Seek(offset);
        }

        public void Lock(long offset, long len)
        {
            throw new NotImplementedException();
        }

        public void Unlock(long offset, long len)
        {
            throw new NotImplementedException();
        }

        public void Flush()
        {
            innerFileStream.Flush();
        }

        public void Close()
        {
            innerFileStream.Close();
        }

        public string Path { get; private set; }

        public long Length
        {
            get { return innerFileStream.Length; }
        }

        public long Position { get; private set; }

        public void SetMetadata(MetaData metaData)
        {
            throw new NotImplementedException();
        }

        public void SetLength(long length)
        {
            throw new NotImplementedException();
        }

        public void SetHints(FileStreamFlags flags)
        {
            throw new NotImplementedException();
        }

        public FileStreamFlags GetHints()
        {
            throw new NotImplementedException();
        }

        #region IFileStream Members

        public Signature Signature { get; private set; }

        public void SetSignature(Signature sig)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region IFileStreamInternal Members

        public void Close(Action<IoStatus> onCloseStreamComplete)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
