/*
 * Collects incoming metadata bytes in memory. On a normal close it turns them into a MetaData
 * object and computes their signature, which ValidateSignature checks against the expected stream
 * info. A close on error skips both steps and only releases the buffer.
 */
using System;
using System.IO;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    public class MetaDataWriteStream : ITransferStream
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MetaDataWriteStream));
        private readonly TransferStreamInfo streamInfo;
        private readonly MemoryStream metaDataStream;

        public MetaDataWriteStream(TransferStreamInfo streamInfo)
        {
            this.streamInfo = streamInfo;
            metaDataStream = new MemoryStream();
        }

        /// <summary>
        /// Set only by a non-error Close, so ValidateSignature gives a meaningful result only after
        /// one.
        /// </summary>
        private Signature signature;

        /// <summary>
        /// Null until a normal Close deserializes the collected bytes.
        /// </summary>
        public MetaData MetaData { get; private set; }

        public FileStreamFlags GetHints()
        {
            return FileStreamFlags.None;
        }

        public TransferStreamInfo Info
        {
            get { return streamInfo; }
        }

        public void BeginRead(byte[] buffer, TransferStreamReadCallback onReadComplete)
        {
            throw new InvalidOperationException(GetType().Name + " doesn't support BeginRead operation");
        }

        public void BeginWrite(byte[] buffer, TransferStreamWriteCallback onWriteComplete)
        {
            // Appends every byte of buffer, so the buffer length of each call must equal the
            // payload it carries.
            metaDataStream.Write(buffer, 0, buffer.Length);
            onWriteComplete(IoStatus.Success);
            return;
        }

        public void SetMetadata(MetaData metaData)
        {
            throw new InvalidOperationException("SetMetadata is not allowed for meta-data binary stream");
        }

        public void Close(bool closeOnError)
        {
            // Deserializing and hashing happen only on a successful close; after an error close
            // MetaData and the signature stay unset.
            if (!closeOnError)
            {
                byte[] rawMetaData = metaDataStream.ToArray();
                MetaData = MetaData.Deserialize(rawMetaData);

                using (var sigCalc = new SignatureCalc())
                    signature = sigCalc.CalculateSignature(rawMetaData);
            }
            metaDataStream.Close();
        }

        public void Close(bool closeOnError, Action<IoStatus> onCloseComplete)
        {
            Close(closeOnError);
            onCloseComplete(IoStatus.Success);
        }

        public void ValidateSignature()
        {
            TransferStreamUtils.ValidateSignature(signature, streamInfo, logger);
        }
    }
}
