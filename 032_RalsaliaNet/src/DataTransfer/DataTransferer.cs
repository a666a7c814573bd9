using System;
using System.Collections.Generic;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer.TransferStreams;
using ArrayAllocator = Ralsalia.Common.DataStructures.ArrayAllocator<byte>;

namespace Ralsalia.Net.DataTransfer
{
    /// <summary>
    /// Data transferer transfers data from IStreamSupplier to IXmitTarget.
    /// The data is transfered in units of streams, each stream is uniquely identified in the context
    /// of this data transferer.
    /// The life-cycle of data transferer is migrated along calls:BeginTransfer triggers request to get the first stream to send,<br/>
    /// OnNextStream gets the first stream and start its transfer. On completion of sending a stream the data-transferer asks for the next<br/>
    /// stream to send, till the stream supplier says he finished.
    /// </summary>
    public class DataTransferer
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(DataTransferer));

        #region internal

        /// <summary>
        /// Running byte counters for one stream as seen by this transferer. Real bytes are what was
        /// read and sent; fixed bytes are progress reported to the supplier, which may be clamped
        /// to the stream's declared size.
        /// </summary>
        private sealed class StreamInfo
        {
            private readonly int streamId;
            private long totalRealBytes;
            private long totalFixedBytes;

            public StreamInfo(int streamId)
            {
                this.streamId = streamId;
            }

            public int StreamId { get { return streamId; } }
            public long TotalRealBytes { get { return totalRealBytes; } }
            public long TotalFixedBytes { get { return totalFixedBytes; } }

            public void AddRealBytes(long bytes)
            {
                totalRealBytes += bytes;
            }

            public void AddFixedBytes(long bytes)
            {
                totalFixedBytes += bytes;
            }
        }

        /// <summary>
        /// Handles one read from a stream. It cuts the read buffer into blocks of at most
        /// xmitBlockSize, sends them one after another, and then reports progress. Each block is
        /// sent only after the previous send completes, so the shared read buffer stays valid until
        /// the last block is out.
        /// </summary>
        private class ReadCompleteHandler
        {
            private readonly DataTransferer dt;
            private readonly ITransferStream stream;
            private readonly StreamInfo info;
            private int originalBytesRead;
            private bool isLast;
            private byte[] readBuffer;
            private int bytesSent;

            public ReadCompleteHandler(
                DataTransferer dt,
                ITransferStream stream,
                StreamInfo info)
            {
                this.dt = dt;
                this.stream = stream;
                this.info = info;
            }

            public void OnReadComplete(IoStatus status, int bytesRead, bool eof)
            {
                if (!status.IsSuccess)
                {
                    // TryLater is not an error. Progress is reported with zero bytes and not as
                    // last, and then the next block is requested, so the same stream is read again
                    // later.
                    if (status == IoStatus.TryLater)
                    {
                        isLast = false;
                        originalBytesRead = 0;
                        readBuffer = null;
                        OnSendComplete();
                        return;
                    }

                    // A failure after the supplier has already completed is treated as a
                    // consequence of that shutdown, so the supplier's own status is reported
                    // instead of a read error code.
                    if (dt.supplier.WasCompleted)
                    {
                        logger.Info("Read failure after supplier was closed.");
                        dt.OnError(dt.supplier.Status);
                    }
                    else
                    {
                        HandleReadError(status);
                    }
                    return;
                }

                logger.VerboseFormat("Data read complete, status={0}, bytesRead={1}", status, bytesRead);

                isLast = eof;
                originalBytesRead = bytesRead;
                // This is the transferer's single shared buffer. It holds valid data only until
                // the next BeginRead, and that read is issued only from OnSendComplete.
                readBuffer = dt.dataBuffer;
                SendNextBlock();
            }

            private void HandleReadError(IoStatus status)
            {
                if (status == IoStatus.RemoteStorageTemporarilyNotAvailable)
                {
                    logger.ErrorFormat("Remote storage temporarily not available"); // Does not log stack-trace
                    dt.OnError(ServerError.RemoteStorageNotAvailable);
                }
                else if (status == IoStatus.VssFailure)
                {
                    logger.ErrorFormat("Vss snapshot failure.");
                    dt.OnError(new ServerError(ServerError.Code.VssFailure));
                }
                else
                {
                    logger.ErrorFormat("Local read failed due to error {0}, aborting transfer.", status);
                    dt.OnError(new ServerError(ServerError.Code.DiskReadFailed));
                }
            }

            private void SendNextBlock()
            {
                var packet = PrepareSendBuffer(readBuffer);
                // Compared with the remaining bytes before bytesSent is advanced. Example: with
                // 100000 bytes read and a block size of 65536, the first packet is 65536, which is
                // not all of the 100000 left; the second is 34464, which matches the 34464 left.
                var isCompletelySent = packet.Length == originalBytesRead - bytesSent;
                bytesSent += packet.Length;

                // - OnSendComplete is set as completion callback for the last packet.
                // - SendNextBlock is set as completion callback otherwise.
                if (isCompletelySent)
                {
                    // Only the final packet of the read carries the stream's end-of-stream flag
                    // and continues into progress reporting. Earlier packets chain back into
                    // SendNextBlock with the flag always false.
                    dt.target.XmitStreamBlock(info.StreamId, packet, isLast, OnSendComplete);
                }
                else
                {
                    dt.target.XmitStreamBlock(info.StreamId, packet, false, SendNextBlock);
                }
            }

            private void OnSendComplete()
            {
                // When a stream's last block completes it is dropped from openStreams, so a later
                // call for the same stream object would open it again under a new id.
                var streamInfo = stream.Info;

                try
                {
                    // This must be computed before AddFixedBytes, because GetIncDoneCount uses the
                    // running total from before this block.
                    var incDoneCount = GetIncDoneCount(streamInfo);
                    info.AddRealBytes(originalBytesRead);
                    info.AddFixedBytes(incDoneCount);
                    dt.supplier.UpdateStreamProgress(stream, incDoneCount, isLast);
                }
                catch (Exception ex)
                {
                    if (ex.IsExceptionFatal())
                    {
                        throw;
                    }

                    logger.Error("Exception in UpdateStreamProgress callback.", ex);
                    dt.OnError(dt.supplier.Status);
                    return;
                }

                // Progress is updated first, and only then is the next block started. A progress
                // failure ends the transfer with the supplier's status rather than moving on.
                try
                {
                    if (isLast)
                    {
                        if (streamInfo.IsStreamTypeData() && info.TotalFixedBytes != streamInfo.Size)
                        {
                            logger.WarnFormat("Total transfered bytes ({0}) doesn't match stream size. " +
                                              "Possible data-corruption. Stream-info: {1}",
                                              info.TotalFixedBytes, streamInfo);
                        }

                        if (streamInfo.IsStreamTypePatch())
                        {
                            LogSavedBytes(streamInfo);
                        }

                        dt.openStreams.Remove(stream);
                    }

                    dt.BeginTransferNextBlock();
                }
                catch (RemoteStorageException e)
                {
                    logger.ErrorFormat("SendComplete failed because remote storage is not available: " + e);
                    dt.OnError(ServerError.RemoteStorageNotAvailable);
                }
                catch (Exception ex)
                {
                    if (ex.IsExceptionFatal())
                    {
                        throw;
                    }
                    else
                    {
                        logger.Error("Unexpected exception in SendComplete.", ex);
                        dt.OnError(ServerError.InternalError);
                    }
                }
            }

            private void LogSavedBytes(TransferStreamInfo streamInfo)
            {
                long bytesDiff = streamInfo.Size - info.TotalRealBytes;
                var message = string.Format("Total network-sent bytes for stream {0} are {1}, {2}",
                                streamInfo, info.TotalRealBytes,
                                (bytesDiff >= 0 ? string.Format("saved {0} bytes", bytesDiff)
                                                : string.Format("wasted {0} bytes", -bytesDiff)));

                // Extra bytes within max(block size, 10% of stream size) are logged only at trace
                // level. Example: a 1,000,000-byte stream with 64 KB blocks tolerates up to
                // 100,000 wasted bytes before warning.
                if (bytesDiff >= 0 || -bytesDiff <= Math.Max(dt.xmitBlockSize, streamInfo.Size * 0.1))
                {
                    logger.Trace(message);
                }
                else
                {
                    logger.Warn(message);
                }
            }

            private byte[] PrepareSendBuffer(byte[] buffer)
            {
                if (dt.xmitBlockSize >= (originalBytesRead - bytesSent))
                {
                    // If entire buffer fits, return it.
                    var numOfBytes = originalBytesRead - bytesSent;
                    // When the whole buffer is sent in one piece it goes out without a copy. Every
                    // other case copies into a freshly allocated array.
                    if (bytesSent == 0 && numOfBytes == buffer.Length)
                    {
                        return readBuffer;
                    }

                    // Part of requierd data stores in memory, will create small array.
                    var packet = ArrayAllocator.Allocate(numOfBytes);
                    Buffer.BlockCopy(buffer, bytesSent, packet, 0, numOfBytes);
                    return packet;
                }

                // Set buffer to be block size data.
                var result = ArrayAllocator.Allocate(dt.xmitBlockSize);
                Buffer.BlockCopy(buffer, bytesSent, result, 0, dt.xmitBlockSize);
                return result;
            }

            /// <summary>
            /// Returns how much progress to report for this read. For data streams, the reported
            /// total is kept within the declared size, and the last block fills up to the exact
            /// size. Example: with size 1000, 900 already reported and 150 read, 100 is reported.
            /// </summary>
            private long GetIncDoneCount(TransferStreamInfo streamInfo)
            {
                var incDoneCount = (long)originalBytesRead;

                if (streamInfo.IsStreamTypeData())
                {
                    if (info.TotalFixedBytes + incDoneCount > streamInfo.Size)
                    {
                        if (streamInfo.Size == 0 || !TransferStreamInfo.IsStreamTypePatch(streamInfo.Type))
                        {
                            logger.WarnFormat("Transferred more bytes than stream size, transferred: {0}, stream: {1}",
                                              info.TotalFixedBytes + incDoneCount, streamInfo);
                        }

                        // Clamps the report so the cumulative fixed bytes never go past Size.
                        return streamInfo.Size - info.TotalFixedBytes;
                    }
                    
                    if (isLast)
                    {
                        incDoneCount = streamInfo.Size - info.TotalFixedBytes;
                        // A negative remainder, or any bytes on a zero-size stream, means the
                        // declared size is inconsistent. In that case the raw read count is
                        // reported instead of a negative amount.
                        if (incDoneCount < 0 || (streamInfo.Size == 0 && info.TotalFixedBytes > 0))
                        {
                            logger.WarnFormat("Increment done count for sent block is negative. " +
                                      "originalBytesRead={0}, stream-size={1}, total-bytes={2}, stream-info={3}",
                                      originalBytesRead, streamInfo.Size, info.TotalFixedBytes, streamInfo);
                            return originalBytesRead;
                        }
                    }
                }

                return incDoneCount;
            }
        }

        /// <summary>
        /// Delivers the final status to the supplier once the target has acknowledged completion.
        /// Exceptions from the supplier are logged and swallowed, except fatal ones.
        /// </summary>
        private class CompletionHandler
        {
            private readonly ServerError status;
            private readonly IStreamSupplier supplier;

            public CompletionHandler(ServerError status, IStreamSupplier supplier)
            {
                this.status = status;
                this.supplier = supplier;
            }

            public void OnSendComplete()
            {
                try
                {
                    supplier.OnComplete(status);
                }
                catch (Exception ex)
                {
                    if (ex.IsExceptionFatal())
                    {
                        throw;
                    }

                    logger.Error("Exception during completion callback.", ex);
                }
            }
        }
        #endregion

        /// <summary>
        /// Current id counter. Each transfer-stream gets a unique
        /// identifier based on this counter.
        /// </summary>
        private static int idCounter;

        private readonly IStreamSupplier supplier;
        private readonly int xmitBlockSize;
        private readonly IXmitTarget target;
        private readonly bool sendComplete;
        private readonly int bufferSize;
        private readonly byte[] dataBuffer;

        public DataTransferer(IStreamSupplier supplier, int xmitBlockSize, IXmitTarget target)
            : this(supplier, xmitBlockSize, target, true)
        {
        }

        /// <summary>
        /// Streams that are currently in transfer, key is the stream
        /// and value is the stream's info.
        /// </summary>
        private readonly Dictionary<ITransferStream, StreamInfo> openStreams =
            new Dictionary<ITransferStream, StreamInfo>();

        public DataTransferer(IStreamSupplier supplier, int xmitBlockSize, IXmitTarget target, bool sendComplete)
        {
            this.supplier = supplier;
            this.xmitBlockSize = xmitBlockSize;
            this.target = target;
            this.sendComplete = sendComplete;
            // Reads are at most ioBlockSize bytes, 64 KB by default. A read may be larger than
            // xmitBlockSize, which is why blocks are split in SendNextBlock.
            bufferSize = ConfigEnvironment.GetConfigNumericInt("ioBlockSize", 64 * 1024);
            dataBuffer = new byte[bufferSize];
        }

        /// <summary>
        /// Begin transferring the next block-size sized set of bytes. The block's content may refer to:
        ///  1. A full block of one stream (if the stream is larger than block-size).
        ///  2. A partial block of the last block of the stream (if the stream is smaller than block-size).
        ///  3. A full block which contains data from multiple streams which are smaller than block-size.
        ///  4. Anything in between of the above.
        /// <para>code flow: this function begins transfer of the next block. the next block causes the
        /// next stream to be selected. Selections of next blocks are done recursively till the return
        /// from transfer of block pends on data to be available for sending.
        /// </para>
        /// After this call, the data transferer will pull stream-pieces from the stream supplier, and make
        /// they are delivered via xmit-target.
        /// </summary>
        public void BeginTransferNextBlock()
        {
            try
            {
                supplier.GetCurrentStream(BeginTransferNextBlock);
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }

                logger.Error("Couldn't get a stream to send.", e);
                OnError(supplier.Status);
            }
        }
        /// <summary>
        /// Callback from the supplier. A null stream means there is nothing left to send. A stream
        /// seen for the first time is opened on the target, and its first read happens on the
        /// callback after OpenStream completes.
        /// </summary>
        private void BeginTransferNextBlock(ITransferStream currentStream)
        {
            if (currentStream == null)
            {
                // Finished data transfer, send further error via transport.
                if (supplier.WasCompleted)
                {
                    logger.Info("DataTansferer was stopped by supplier.");
                }

                SendXmitComplete(supplier.Status);
                return;
            }

            StreamInfo info;

            // First call of the stream, will write background description of the stream.
            if (!openStreams.TryGetValue(currentStream, out info))
            {
                var streamId = GetNewStreamId();
                openStreams.Add(currentStream, new StreamInfo(streamId));
                target.OpenStream(streamId, currentStream.Info, BeginTransferNextBlock);
            }
            else
            {
                ReadCompleteHandler handler = new ReadCompleteHandler(this, currentStream, info);

                try
                {
                    // Only one read is outstanding at a time, because dataBuffer is shared across
                    // all streams.
                    currentStream.BeginRead(dataBuffer, handler.OnReadComplete);
                }
                catch (RemoteStorageException remoteEx)
                {
                    logger.Error("Failed reading from transfer stream.", remoteEx);
                    OnError(new ServerError(ServerError.Code.RemoteStorageNotAvailable));
                }
                catch (Exception ex)
                {
                    if (ex.IsExceptionFatal())
                    {
                        throw;
                    }

                    if (supplier.WasCompleted)
                    {
                        logger.Info("DataTansferer was badly stopped by supplier.", ex);
                        SendXmitComplete(supplier.Status);                        
                    }
                    else
                    {
                        logger.Error("Failed reading from transfer stream.", ex);
                        OnError(new ServerError(ServerError.Code.DiskReadFailed));
                    }
                }
            }
        }

        /// <summary>
        /// Abort the data transfer.
        /// <p/>
        /// This is called when getting, reading or sending data of this transferer fails.
        /// The original sender of the data to transfer is informed of the error.
        /// </summary>
        private void OnError(ServerError status)
        {
            // The supplier's status may still be success when a failure occurred. Forcing an error
            // code here keeps a failure from being reported as a successful completion.
            if (status.IsSuccess)
            {
                logger.Warn("OnError called with status success, reverting to error.");
                status = ServerError.InternalError;
            }

            SendXmitComplete(status);
        }

        /// <summary>
        /// Complete the transfer process.
        /// The target is informed of the final status, then the supplier is notified.
        /// </summary>
        private void SendXmitComplete(ServerError status)
        {
            // When sendComplete is false, a successful end is not sent to the target or the
            // supplier. Errors are always delivered.
            if (status.IsSuccess && !sendComplete)
            {
                return;
            }

            var handler = new CompletionHandler(status, supplier);
            try
            {
                target.XmitComplete(status, handler.OnSendComplete);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Error sending XmitComplete: {0}", ex.Message);
                // If the target throws, the supplier is still notified directly, so completion is
                // never lost.
                handler.OnSendComplete();
            }
        }

        /// <summary>
        /// Increment the stream's id and return it.
        /// Once the id counter exceeds <see cref="int.MaxValue"/> the counter will roll over
        /// to <see cref="int.MinValue"/>.
        /// </summary>
        /// <returns>The new stream's id.</returns>
        private static int GetNewStreamId()
        {
            // Static and interlocked, so ids are unique across all transferer instances in the
            // process. The counter wraps to negative values after int.MaxValue.
            return Interlocked.Increment(ref idCounter);
        }

        public void BeginTransfer()
        {
            BeginTransferNextBlock();
        }
    }
}
