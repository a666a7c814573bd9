namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    using System;
    using System.Collections.Generic;
    using Ralsalia.Common;
    using Ralsalia.Common.ChunkStore;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Logger;

    /// <summary>
    /// Stream implementation to send files from client to server:
    /// sends the list of chunks first, and then, diffs.
    /// </summary>
    public class BlockDiffSenderStream : ITransferStream
    {
        #region BlockDiffSenderStream Members

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BlockDiffSenderStream));

        private readonly IFileStream randomAccessStream;

        // Hold active stream has a reference.
        private ITransferStream activeStream;

        // Mutex.
        private readonly object callbackLock = new object();

        // Stores a pending read until the diff result comes back from the server.
        private bool waitingForDiff;
        /// <summary>
        /// Set once the diff arrives; a second SetBlockDiff call then throws instead of replacing
        /// the stream.
        /// </summary>
        private bool gotDiff;
        /// <summary>
        /// Holds at most one read parked while waiting for the diff; SetBlockDiff, Pulse and Close
        /// each take it and clear it under callbackLock.
        /// </summary>
        private PendingCall pendingCall;
        /// <summary>
        /// Remembers a Pulse that arrived with no read pending, so the next read while waiting gets
        /// TryLater at once instead of parking.
        /// </summary>
        private bool pulsedForTryLater;
        #endregion

        #region Construction

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        /// <param name="chunks">An array of chunks (sorted by increasing offset).</param>
        /// <param name="randomAccessStream">The underlying file to read from.</param>
        /// <param name="info"></param>
        public BlockDiffSenderStream(IEnumerable<ChunkInfo> chunks, IFileStream randomAccessStream, TransferStreamInfo info)
        {
            this.randomAccessStream = randomAccessStream;
            this.Info = info;
            // Phase one sends only the chunk list; the enumerator is owned by this stream and
            // disposed when it is closed.
            this.activeStream = new ChunkInfoZeroedEncodingStream(chunks.GetEnumerator(), info);
        }
        #endregion

        #region ITransferStream Members

        /// <summary>
        /// Gets the hints of the active stream.
        /// </summary>
        /// <returns>The hints of the active stream.</returns>
        public FileStreamFlags GetHints()
        {
            return this.activeStream.GetHints();
        }

        /// <summary>
        /// Gets some information.
        /// </summary>
        public TransferStreamInfo Info { get; private set; }

        /// <summary>
        /// Null until the server diff arrives; while null, reads go through ReadCompletion so the
        /// end of the chunk list starts the wait for the diff.
        /// </summary>
        private IEnumerable<ChunkInfo> BlockDiff { get; set; }

        /// <summary>
        /// Sets a diff of another stream.
        /// <remarks>
        /// This call should be called right after the chunks.
        /// </remarks>
        /// </summary>
        /// <param name="partialDiff">The result.</param>
        public void SetBlockDiff(IEnumerable<ChunkInfo> partialDiff)
        {
            // Not waiting means one of three cases: closed (no pending call), diff already set, or
            // chunk list not yet fully read.
            if (!this.waitingForDiff)
            {
                if (this.pendingCall == null)
                {
                    // A late diff after Close is ignored rather than treated as an error.
                    logger.InfoFormat("Try to set block diff after Close");
                    return;
                }
                if (this.gotDiff)
                {
                    throw new InvalidOperationException("Unable to set Block Diff result more than once");
                }
                throw new InvalidOperationException("Unable to set Block Diff result before started waiting for diff.");
            }
            PendingCall callMe;
            // Locks the file stream so swapping the active stream cannot overlap Close closing it.
            lock (this.randomAccessStream)
            {
                this.BlockDiff = partialDiff;
                gotDiff = true;
                // Phase two reads the changed chunks from the same file; the new stream now owns
                // that file and closes it on its own Close.
                this.activeStream = new ChunkDiffEncodingStream(this.BlockDiff.GetEnumerator(), this.randomAccessStream, false, Info);
            }
            // The pending call is taken and waitingForDiff cleared together, so a concurrent
            // BeginRead either parks before this or reads the new stream after it.
            lock (this.callbackLock)
            {
                callMe = this.pendingCall;
                this.pendingCall = null;
                this.waitingForDiff = false;
            }
            if (callMe != null)
            {
                // The parked read resumes on the diff stream; BlockDiff is now set, so GetCallback
                // passes the callback through unchanged.
                this.activeStream.BeginRead(callMe.Buffer, this.GetCallback(callMe.Callback));
            }
        }

        /// <summary>
        /// To be called when some partial diff is ready, which means reading can continue.
        /// </summary>
        public void Pulse()
        {
            PendingCall toCall;
            lock (this.callbackLock)
            {
                toCall = this.pendingCall;
                this.pendingCall = null;
            }
            if (toCall != null)
            {
                // The pending read is answered with TryLater on a worker thread, so the caller's
                // callback never runs on the thread that called Pulse.
                this.pulsedForTryLater = false;
                ThreadUtils.QueueWorkItem(() => toCall.Callback(IoStatus.TryLater, 0, false));
            }
            else
            {
                // No read is waiting, so the pulse is kept for the next BeginRead.
                this.pulsedForTryLater = true;
            }
        }

        /// <summary>
        /// Begins an asynchronous read operation.
        /// </summary>
        /// <param name="buffer">Buffer to read into.</param>
        /// <param name="onReadComplete">The callback to call upon completion.</param>
        public void BeginRead(byte[] buffer, TransferStreamReadCallback onReadComplete)
        {
            lock (this.callbackLock)
            {
                // While waiting for the diff no data can be read; the read is either answered with
                // TryLater or parked for SetBlockDiff.
                if (this.waitingForDiff)
                {
                    if (pulsedForTryLater)
                    {
                        pulsedForTryLater = false;
                        ThreadUtils.QueueWorkItem(() => onReadComplete(IoStatus.TryLater, 0, false));
                    }
                    else
                    {
                        this.pendingCall = new PendingCall(buffer, onReadComplete);
                    }
                    return;
                }
            }

            // Called outside the lock so the inner stream's callback cannot run while callbackLock
            // is held.
            this.activeStream.BeginRead(buffer, this.GetCallback(onReadComplete));
        }

        /// <summary>
        /// Not implemented.
        /// </summary>
        /// <param name="buffer">Buffer to write.</param>
        /// <param name="onWriteComplete">The callback to call upon completion.</param>
        public void BeginWrite(byte[] buffer, TransferStreamWriteCallback onWriteComplete)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Not implemented.
        /// </summary>
        /// <param name="metaData">Meta data.</param>
        public void SetMetadata(MetaData metaData)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Closes the streams.
        /// </summary>
        /// <param name="closeOnError">Whether to close on error.</param>
        public void Close(bool closeOnError)
        {
            PendingCall pending;
            lock (this.randomAccessStream)
            {
                this.activeStream.Close(closeOnError);
                // Once the diff stream exists it owns the file and closes it itself, so the file
                // is closed here only while BlockDiff is null.
                if (this.BlockDiff == null)
                {
                    this.randomAccessStream.Close();
                }
            }
            lock (this.callbackLock)
            {
                pending = this.pendingCall;
                this.pendingCall = null;
                this.waitingForDiff = false;
            }
            if (pending != null)
            {
                // A read parked at Close is failed with isLast true so the caller stops reading.
                pending.Callback(IoStatus.Failure, 0, true);
            }
        }

        public void Close(bool closeOnError, Action<IoStatus> onCloseComplete)
        {
            this.Close(closeOnError);
            // Closing is synchronous, so the callback always reports Success.
            onCloseComplete(IoStatus.Success);
        }

        public void ValidateSignature()
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Helper Methods

        private TransferStreamReadCallback GetCallback(TransferStreamReadCallback onReadComplete)
        {
            // Only reads of the chunk list are wrapped; reads of diff data pass their callback
            // through unchanged.
            if (this.BlockDiff == null)
            {
                ReadCompletion completion = new ReadCompletion(onReadComplete, this);
                return completion.OnComplete;
            }

            // Otherwise, simply return the closure as is
            return onReadComplete;
        }

        private void PrepareForDiff()
        {
            // The check keeps PrepareForDiff from closing the diff stream if it runs after
            // SetBlockDiff.
            if (this.BlockDiff == null)
            {
                this.activeStream.Close(false);
                // From here reads park or get TryLater until SetBlockDiff.
                this.waitingForDiff = true;
            }
        }
        #endregion

        #region Nested types

        private class ReadCompletion
        {
            private readonly TransferStreamReadCallback callback;
            private readonly BlockDiffSenderStream parent;

            public ReadCompletion(TransferStreamReadCallback callback, BlockDiffSenderStream parent)
            {
                this.callback = callback;
                this.parent = parent;
            }

            /// <summary>
            /// Sets waitingForDiff before the caller is told the read finished, so its next
            /// BeginRead already sees the wait.
            /// </summary>
            public void OnComplete(IoStatus status, int byteCount, bool isLast)
            {
                if (isLast)
                {
                    this.parent.PrepareForDiff();
                }
                // isLast is always reported as false, because the diff data still follows the
                // chunk list.
                this.callback(status, byteCount, false);
            }
        }

        private class PendingCall
        {
            public TransferStreamReadCallback Callback { get; private set; }

            public byte[] Buffer { get; private set; }

            public PendingCall(byte[] buffer, TransferStreamReadCallback callback)
            {
                this.Buffer = buffer;
                this.Callback = callback;
            }
        }
        #endregion
    }
}
