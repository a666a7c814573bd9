/*
 * Declares a file stream offering blocking and callback-based reads and writes, positioning,
 * byte-range locks, metadata, a signature and hint flags.
 */
using System;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.FileSystem
{
    public interface IFileStream : IDisposable
    {
        /// <summary>
        /// Completion is reported through FileIoEventHandler, whose signature carries the source
        /// stream, status, buffer, byte count and the cookie given here.
        /// </summary>
        void BeginRead(byte[] buffer, int offset, int count, FileIoEventHandler onReadComplete, object cookie);
        void BeginWrite(byte[] buffer, int offset, int count, FileIoEventHandler onWriteComplete, object cookie);
        void Write(byte[] buffer, int offset, int count);
        int Read(byte[] buffer, int offset, int count);
        /// <summary>
        /// Takes only an absolute offset; there is no origin argument.
        /// </summary>
        void Seek(long offset);        
        /// <summary>
        /// Lock and Unlock take the same offset-and-length pair, describing a byte range of the
        /// file.
        /// </summary>
        void Lock(long offset, long len);
        void Unlock(long offset, long len);
        void Flush();
        void Close();
        string Path { get; }
        long Length { get; }
        long Position { get; }
        void SetMetadata(MetaData metaData);
        void SetLength(long length);
        /// <summary>
        /// The hints are FileStreamFlags values, and GetHints returns the flags currently held by
        /// the stream.
        /// </summary>
        void SetHints(FileStreamFlags flags);
        FileStreamFlags GetHints();

        Signature Signature { get; }
        void SetSignature(Signature sig);

        /**
         * Close this stream with completion callback. 
         * This callback is invoked once all pending (async) I/O operations 
         * on stream are completed.
         */
        void Close(Action<IoStatus> onCloseStreamComplete);
    }
}
