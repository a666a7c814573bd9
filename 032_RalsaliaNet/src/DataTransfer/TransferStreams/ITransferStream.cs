using System;
using Ralsalia.Common;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Exceptions;

namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    public delegate void TransferStreamReadCallback(IoStatus status, int byteCount, bool isLast);
    public delegate void TransferStreamWriteCallback(IoStatus status);
    
    /// <summary>
    /// Asynchronous stream; each read or write completes through its callback.
    /// </summary>
    public interface ITransferStream
    {
        /// <summary>
        /// isLast in the callback marks end of data; byteCount may be less than buffer length.
        /// </summary>
        void BeginRead(byte[] buffer, TransferStreamReadCallback onReadComplete);

        void BeginWrite(byte[] buffer, TransferStreamWriteCallback onWriteComplete);

        /// <summary>
        /// Bug #257943: file metadata isn't always sent until after the entire file data has arrived to the client.
        /// </summary>
        void SetMetadata(MetaData metaData);

        void Close(bool closeOnError);

        /// <summary>
        /// closeOnError marks a close caused by a failure; onCloseComplete gets the result.
        /// </summary>
        void Close(bool closeOnError, Action<IoStatus> onCloseComplete);

        /// <summary>
        /// Checks the data written against the expected signature.
        /// </summary>
        void ValidateSignature();

        FileStreamFlags GetHints();

        TransferStreamInfo Info { get; }
    }
}
