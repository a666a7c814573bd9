namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    using System;
    using System.Threading;
    using Ralsalia.Common;
    using Ralsalia.Common.Logger;

    /// <summary>
    /// A stream supplier which supplies a stream dedicated to send a combined ChunkInfo stream
    /// </summary>
    internal class ChunkInfoEncodingStreamSupplier : IStreamSupplier
    {
        private static readonly ILogger logger =
            LogFactory.GetLogger(typeof(ChunkInfoEncodingStreamSupplier));

        /// <summary>
        /// The transfer stream
        /// </summary>
        private ITransferStream stream;

        /// <summary>
        /// The number of times onComplete was called. Should always by 0 or 1
        /// </summary>
        private int onCompleteCount;

        /// <summary>
        /// The sending thread status
        /// </summary>
        private ServerError lastStatus = ServerError.Success;

        /// <summary>
        /// Initializes a new instance of the ChunkInfoEncodingStreamSupplier class.
        /// </summary>
        /// <param name="stream">The transfer stream</param>
        public ChunkInfoEncodingStreamSupplier(ITransferStream stream)
        {
            this.stream = stream;
            // Status stays Success until the first OnComplete overwrites it.
            this.lastStatus = ServerError.Success;
        }

        /// <summary>
        /// Gets current stream
        /// </summary>
        /// <param name="callback">Callback which manipulates the stream</param>
        public void GetCurrentStream(Action<ITransferStream> callback)
        {
            // After the stream has been closed, the callback receives null.
            callback(this.stream);
        }

        /// <summary>
        /// Initiates the stream after sending
        /// </summary>
        /// <param name="transferStream">The transfer stream</param>
        /// <param name="bytesSent">The number of bytes sent over the transfer stream. Should be 0</param>
        /// <param name="isLast">whether this is a last chunk to send</param>
        public void UpdateStreamProgress(ITransferStream transferStream, long bytesSent, bool isLast)
        {
            // Only the last chunk closes the stream, and it does so without the error flag;
            // earlier progress updates leave it open.
            if (isLast)
            {
                this.CloseStream(false);
            }
        }

        /// <summary>
        /// Called on last chunk transfer
        /// </summary>
        /// <param name="status">The transfer thread status</param>
        public void OnComplete(ServerError status)
        {
            // Interlocked.Increment makes exactly one caller see 1, so only the first OnComplete
            // records its status and closes the stream, even if two threads race.
            if (Interlocked.Increment(ref this.onCompleteCount) > 1)
            {
                logger.Debug("Ignoring, since on complete was called before");
                return;
            }

            this.lastStatus = status;
            // On this path the stream is always closed with the error flag, whatever the status
            // value is.
            this.CloseStream(true);
        }

        /// <summary>
        /// Gets a value indicating whether it was closed
        /// </summary>
        public bool WasCompleted
        {
            // This becomes true once OnComplete is first entered and stays true; a close through
            // UpdateStreamProgress alone does not set it.
            get { return this.onCompleteCount > 0; }
        }

        /// <summary>
        /// Performs closing actions
        /// </summary>
        /// <param name="closeOnError"> Should close the stream with error</param>
        private void CloseStream(bool closeOnError)
        {
            // Nulling the field after Close means a second close, from either the last-chunk path
            // or OnComplete, does nothing.
            if (this.stream != null)
            {
                this.stream.Close(closeOnError);
                this.stream = null;
            }
        }

        /// <summary>
        /// Gets the sending thread status
        /// </summary>
        public ServerError Status
        {
            get { return this.lastStatus; }
        }
    }
}
