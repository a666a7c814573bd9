/*
 * Exposes a MetaData object as a read-only transfer stream. The metadata is serialized once in the
 * constructor, and each BeginRead copies the next slice into the caller's buffer and flags the
 * final slice. Writing, SetMetadata and signature validation throw, and Close has nothing to
 * release.
 */
using System;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    public class MetaDataReadStream : ITransferStream
    {
        private readonly TransferStreamInfo streamInfo;
        private readonly byte[] rawMetaData;

        /// <summary>
        /// Offset of the next unread byte in rawMetaData.
        /// </summary>
        private int pos;

        public MetaDataReadStream(TransferStreamInfo streamInfo, MetaData metaData)
        {
            this.streamInfo = streamInfo;
            rawMetaData = metaData.Serialize();
        }

        /// <summary>
        /// Copies into the buffer from offset 0. Example: 10000 bytes read with a 4096-byte buffer
        /// return 4096, 4096, then 1808 marked last. A read after the end, or on empty metadata,
        /// reports 0 bytes and last.
        /// </summary>
        public void BeginRead(byte[] buffer, TransferStreamReadCallback onReadComplete)
        {
            if (pos >= rawMetaData.Length)
            {
                onReadComplete(IoStatus.Success, 0, true);
                return;
            }

            int bytesToCopy = rawMetaData.Length - pos;
            bytesToCopy = Math.Min(bytesToCopy, buffer.Length);
            Buffer.BlockCopy(rawMetaData, pos, buffer, 0, bytesToCopy);
            pos += bytesToCopy;
            onReadComplete(IoStatus.Success, bytesToCopy, pos == rawMetaData.Length);
        }

        public void BeginWrite(byte[] buffer, TransferStreamWriteCallback onWriteComplete)
        {
            throw new InvalidOperationException(GetType().Name + " doesn't support BeginWrite operation");
        }

        public void SetMetadata(MetaData metaData)
        {
            throw new NotSupportedException();
        }

        public void Close(bool closeOnError)
        {
            return;
        }

        public void Close(bool closeOnError, Action<IoStatus> onCloseComplete)
        {
            Close(closeOnError);
            onCloseComplete(IoStatus.Success);
        }

        public void ValidateSignature()
        {
            throw new InvalidOperationException(GetType().Name + " doesn't support this operation");
        }

        public FileStreamFlags GetHints()
        {
            return FileStreamFlags.None;
        }

        public TransferStreamInfo Info
        {
            get { return streamInfo; }
        }
    }
}
