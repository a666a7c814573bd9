/*
 * Adapts an IFileStream to the ITransferStream interface, passing reads and writes through
 * FileStreamHelper and relaying each completion to the callback given with the call. Each
 * BeginRead or BeginWrite stores its callback in a field that the matching completion handler
 * later calls, so a new call replaces the callback of any earlier one of the same kind. When read
 * verification is on, every successful read block feeds one running signature. That signature is
 * checked against the stream info's signature when the stream is closed without error, while
 * closing on error marks the file for deletion.
 */
using System;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.DataTransfer.TransferStreams;

namespace Ralsalia.Net.DataTransfer
{
    public class FileStreamAdapter : ITransferStream
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(FileStreamAdapter));

        private readonly IFileStream fileStream;
        private readonly TransferStreamInfo streamInfo;
        private readonly bool verifyReadSignature;

        private TransferStreamReadCallback readCompleteCallback;
        private TransferStreamWriteCallback writeCompleteCallback;

        /// <summary>
        /// Captured once in the constructor, so the end-of-stream flag never sees later growth of
        /// the file.
        /// </summary>
        private readonly long streamLength;
        private long totalBytesRead;

        private SignatureCalc accumulatedReadSignature;

        public FileStreamAdapter(IFileStream fileStream, TransferStreamInfo streamInfo) : this(fileStream, streamInfo, false)
        {
        }

        public FileStreamAdapter(IFileStream fileStream, TransferStreamInfo streamInfo, bool verifyReadSignature)
        {
            this.fileStream = fileStream;
            this.streamInfo = streamInfo;
            this.verifyReadSignature = verifyReadSignature;

            streamLength = fileStream.Length;
        }

        public void BeginRead(byte[] buffer, TransferStreamReadCallback readCallback)
        {
            // Created on the first read and reused afterwards, so every block adds to a single
            // running signature.
            if (verifyReadSignature && accumulatedReadSignature == null)
            {
                accumulatedReadSignature = new SignatureCalc();
            }

            readCompleteCallback = readCallback;
            FileStreamHelper.BeginRead(fileStream, buffer, OnReadComplete, null);
        }

        public void BeginWrite(byte[] buffer, TransferStreamWriteCallback writeCallback)
        {
            writeCompleteCallback = writeCallback;
            FileStreamHelper.BeginWrite(fileStream, buffer, OnWriteComplete, null);
        }

        public void SetMetadata(MetaData metaData)
        {
            fileStream.SetMetadata(metaData);
        }

        public void Close(bool closeOnError)
        {
            CheckCloseOnError(closeOnError);
            fileStream.Close();
        }

        private void CheckCloseOnError(bool closeOnError)
        {
            if (closeOnError)
            {
                // Adds DeleteOnClose to the existing hints rather than replacing them, and returns
                // early so the signature is not checked on the error path.
                fileStream.SetHints(fileStream.GetHints() | FileStreamFlags.DeleteOnClose);
                return;
            }

            if (verifyReadSignature)
            {
                VerifyReadSignature();
            }
        }

        public void Close(bool closeOnError, Action<IoStatus> onCloseComplete)
        {
            // When true, the file stream closes asynchronously and calls onCloseComplete itself.
            // Otherwise the close is synchronous and Success is reported straight away.
            bool doBatchWrites = Common.ConfigEnvironments.ConfigEnvironment.GetConfigBool("doBatchWrites", false);

            if (doBatchWrites)
            {
                CheckCloseOnError(closeOnError);
                fileStream.Close(onCloseComplete);                
            }
            else
            {
                Close(closeOnError);
                onCloseComplete(IoStatus.Success);
            }
        }

        private void VerifyReadSignature()
        {
            // Stays null when verification is off or when no read was ever started.
            if (accumulatedReadSignature == null)
            {
                return;
            }

            Signature actual = accumulatedReadSignature.FinishCalculation();
            Signature expected = streamInfo.Signature;

            // An empty expected signature means there is nothing to compare against. A mismatch is
            // only logged and never stops the close.
            if (!expected.Equals(Signature.EmptySignature))
            {
                if (!streamInfo.Signature.Equals(actual))
                {
                    logger.WarnFormat("Signature mismatch on read for {0} - expected: {1}, actual: {2}", streamInfo, streamInfo.Signature, actual);
                }
            }
        }

        public void ValidateSignature()
        {
            TransferStreamUtils.ValidateSignature(fileStream.Signature, Info, logger);
        }

        public FileStreamFlags GetHints()
        {
            return fileStream.GetHints();
        }

        public TransferStreamInfo Info
        {
            get { return streamInfo; }
        }

        private void OnReadComplete(IFileStream stream, IoStatus status, byte[] buffer, int byteCount, object cookie)
        {
            if (!status.IsSuccess)
            {
                // A failed read reports zero bytes and not-finished, and totalBytesRead is left
                // unchanged.
                readCompleteCallback(status, 0, false);
                return;
            }

            if (verifyReadSignature)
            {
                accumulatedReadSignature.ProcessBlock(buffer, 0, byteCount);
            }

            totalBytesRead += byteCount;
            // For example, with a length of 1000, reads of 600 and then 400 bring the total to
            // 1000, so the second callback gets true. For a zero-length file, the first successful
            // read already reports the end.
            readCompleteCallback(status, byteCount, totalBytesRead >= streamLength);
        }

        private void OnWriteComplete(IFileStream stream, IoStatus status, byte[] buffer, int byteCount, object cookie)
        {
            // Only the status is passed on; the byte count is dropped.
            writeCompleteCallback(status);
        }
    }
}
