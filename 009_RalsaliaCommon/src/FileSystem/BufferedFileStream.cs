/*
 * Wraps an IFileStream with one working array that acts as a read-ahead cache in read mode and a
 * write-behind cache in write mode. The first read after writes, or the first write after reads,
 * switches the mode. Callers see positionInFile. In read mode the inner stream sits past the
 * cached bytes; in write mode it sits at the start of the pending block. Mode switches, seeks,
 * SetLength, Flush and Close go through FlushInternalBuffers, which writes pending bytes and seeks
 * the inner stream back to the logical position. Async completions update the same cursor fields,
 * so each call must wait for the previous callback.
 */
using System;
using Ralsalia.Common.ConfigEnvironments;
using static Ralsalia.Common.Win32Interop.Win32;

namespace Ralsalia.Common.FileSystem
{
    public class BufferedFileStream : IBufferedFileStream
    {
        private enum IoOperation
        {
            ExclusiveRead,
            ExclusiveWrite
        }

        /// <summary>
        /// Cursor value that marks the read cache as invalid; AvailableBytesInBuffer then reports 0
        /// and the next read refills from the inner stream.
        /// </summary>
        private const int DisposedReadBuffer = -1;

        private readonly IFileStream fileStream;
        private readonly bool ownsStream;
        /// <summary>
        /// Shared by both modes; its length is the block size that decides whether a request is
        /// buffered or sent straight to the inner stream.
        /// </summary>
        private readonly byte[] workingBuffer;
        /// <summary>
        /// Next byte to read or write in workingBuffer, or DisposedReadBuffer when the read cache
        /// has been dropped.
        /// </summary>
        private int currentPositionInBuffer;
        /// <summary>
        /// In read mode the count of valid bytes from the last fill; in write mode the end of the
        /// pending data, which can lie past the cursor after a backward seek.
        /// </summary>
        private int maxPositionInBuffer;

        /// <summary>
        /// Position the caller sees; it moves only when bytes are copied to or from the caller, not
        /// when the array is filled or flushed.
        /// </summary>
        protected long positionInFile;

        private bool disposed;
        private IoOperation currentOperation;
        private bool closed;

        public BufferedFileStream(IFileStream fileStream, int? bufferSize = null, bool ownsStream = true)
        {
            this.fileStream = fileStream;
            this.ownsStream = ownsStream;

            // With no size given, the ioBlockSize setting is used, falling back to 65536 bytes (64
            // × 1024).
            if (!bufferSize.HasValue)
                bufferSize = ConfigEnvironment.GetConfigNumericInt("ioBlockSize",
                    64*1024);
            workingBuffer = new byte[bufferSize.Value];
            // Starts in read mode with cursor and mark at 0, so the first read finds nothing
            // available and fills the array.
            currentOperation = IoOperation.ExclusiveRead;
            disposed = false;
        }

        public void Lock(long offset, long len)
        {
            fileStream.Lock(offset, len);
        }

        public void Unlock(long offset, long len)
        {
            fileStream.Unlock(offset, len);
        }

        public string Path
        {
            get { return fileStream.Path; }
        }

        public long Length
        {
            get
            {
                switch (currentOperation)
                {
                    case IoOperation.ExclusiveRead:
                        return fileStream.Length;
                    case IoOperation.ExclusiveWrite:
                        // Pending bytes have not reached the inner stream yet, so its position
                        // (the start of the pending block) plus the mark is counted; inner length
                        // 100, position 100 and 30 pending bytes give 130.
                        return Math.Max(fileStream.Length, (fileStream.Position + maxPositionInBuffer));
                }
                return -1;
            }
        }

        public long Position
        {
            get { return positionInFile; }
        }

        public void SetMetadata(MetaData metaData)
        {
            fileStream.SetMetadata(metaData);
        }

        public void SetLength(long length)
        {
            // Pending bytes are written first so they land in the file before its length changes.
            FlushInternalBuffers();
            fileStream.SetLength(length);
        }

        public void SetHints(FileStreamFlags flags)
        {
            fileStream.SetHints(flags);
        }

        public FileStreamFlags GetHints()
        {
            return fileStream.GetHints();
        }

        public Signatures.Signature Signature
        {
            get { return fileStream.Signature; }
        }

        public void SetSignature(Signatures.Signature sig)
        {
            fileStream.SetSignature(sig);
        }

        public void Close(Action<IoStatus> onCloseStreamComplete)
        {
            // A second call, or a missing inner stream, does nothing except report Success to the
            // callback.
            if ((fileStream != null) && (!closed))
            {
                FlushInternalBuffers();
                DisposeReadBuffer();

                // A borrowed stream stays open, so the callback is called here with Success
                // because the inner stream will not call it.
                if (ownsStream)
                    fileStream.Close(onCloseStreamComplete);
                else if (onCloseStreamComplete != null)
                    onCloseStreamComplete(IoStatus.Success);

                closed = true;
            }
            else if (onCloseStreamComplete != null)
                onCloseStreamComplete(IoStatus.Success);
        }

        public byte[] GetBuffer()
        {
            // Only the read cache is handed out; in write mode null is returned.
            return currentOperation == IoOperation.ExclusiveRead ? workingBuffer : null;
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            // Close runs inside try so an owned inner stream is disposed and disposed is set even
            // if flushing throws.
            try
            {
                this.Close();
            }
            finally
            {
                disposed = true;
                if (fileStream != null && ownsStream)
                {
                    fileStream.Dispose();
                }
            }
        }

        public void Flush()
        {
            FlushInternalBuffers();
            fileStream.Flush();
        }

        public void Close()
        {
            if ((fileStream != null) && (!closed))
            {
                FlushInternalBuffers();
                DisposeReadBuffer();

                if (ownsStream)
                    fileStream.Close();

                closed = true;
            }
        }

        private void FlushInternalBuffers()
        {
            // In read mode nothing is pending and nothing happens. The pending block is written at
            // the inner stream's position, which stays at the block's start while writing.
            if (currentOperation == IoOperation.ExclusiveWrite)
            {
                if (maxPositionInBuffer != 0)
                {
                    fileStream.Write(workingBuffer, 0, maxPositionInBuffer);
                }
                // Moves the inner stream to the logical position, which is below the written end
                // after a backward seek inside the block, or a new offset set by
                // SeekDuringWriteOperation.
                AdjustFilePosition();
                currentPositionInBuffer = 0;
                maxPositionInBuffer = 0;
            }
        }

        private void AdjustFilePosition()
        {
            if (fileStream.Position != positionInFile)
            {
                fileStream.Seek(positionInFile);
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            // A zero-length write returns before any mode change.
            if (count == 0) return;
            ChangeStateToWriteMode();
            if (count > workingBuffer.Length)
            {
                HandleWriteRequestLargerThanBuffer(buffer, offset, count);
                return;
            }
            HandleWriteRequestedSmallerThanBuffer(buffer, offset, count);
        }

        private void ChangeStateToWriteMode()
        {
            if (currentOperation == IoOperation.ExclusiveRead)
            {
                // Read-ahead has left the inner stream past the logical position, so it is moved
                // back before a pending block starts there.
                AdjustFilePosition();
            }
            if (currentOperation != IoOperation.ExclusiveWrite)
            {
                currentOperation = IoOperation.ExclusiveWrite;
                // Resetting the cursor here also clears a DisposedReadBuffer value left from read
                // mode.
                currentPositionInBuffer = 0;
                maxPositionInBuffer = 0;
            }
        }

        private void HandleWriteRequestLargerThanBuffer(byte[] buffer, int offset, int count)
        {
            int toWriteDirectly = 0;
            // With part of the array used, its remaining room is filled first, which flushes it;
            // toWriteDirectly holds that room. With a 64K array, cursor 10K and 100K requested,
            // 54K fill and flush the array and the other 46K are buffered; with 200K requested,
            // the other 146K go straight to the inner stream.
            if (currentPositionInBuffer != 0)
            {
                toWriteDirectly = workingBuffer.Length - currentPositionInBuffer;
                WriteToBuffer(buffer, offset, toWriteDirectly);
                if ((count - toWriteDirectly) < workingBuffer.Length)
                {
                    WriteToBuffer(buffer, offset + toWriteDirectly, count - toWriteDirectly);
                    return;
                }
            }

            // The rest is sent straight to the inner stream at its current position, and the
            // logical position advances by the bytes sent.
            maxPositionInBuffer = 0;
            fileStream.Write(buffer, offset + toWriteDirectly, count - toWriteDirectly);

            positionInFile += count - toWriteDirectly;
        }

        private void HandleWriteRequestedSmallerThanBuffer(byte[] buffer, int offset, int count)
        {
            int tillBufferFull = (workingBuffer.Length - currentPositionInBuffer);
            // Data larger than the remaining room is split: the first part fills and flushes the
            // array, the rest starts a new block. With a 64K array, cursor 60K and 10K requested,
            // 4K go out with the flushed block and 6K start the next one.
            if (tillBufferFull < count)
            {
                WriteToBuffer(buffer, offset, tillBufferFull);
                WriteToBuffer(buffer, offset + tillBufferFull, count - tillBufferFull);
                return;
            }
            WriteToBuffer(buffer, offset, count);
        }

        private void WriteToBuffer(byte[] buffer, int offest, int count, bool flushBufferIfFull = true)
        {
            Buffer.BlockCopy(buffer, offest, workingBuffer, currentPositionInBuffer, count);
            currentPositionInBuffer += count;
            // The mark only grows, so bytes written after a backward seek overwrite pending data
            // without shortening it.
            if (currentPositionInBuffer > maxPositionInBuffer)
            {
                maxPositionInBuffer = currentPositionInBuffer;
            }
            positionInFile += count;
            // A full array is flushed at once, which also resets cursor and mark to 0.
            if (flushBufferIfFull && (currentPositionInBuffer == workingBuffer.Length))
            {
                FlushInternalBuffers();
            }
        }

        public void BeginWrite(byte[] buffer, int offset, int count, FileIoEventHandler onWriteComplete, object cookie)
        {
            ChangeStateToWriteMode();
            int tillBufferFull = workingBuffer.Length - currentPositionInBuffer;
            // Only data that fits with room to spare is buffered, so the array cannot fill and the
            // flush is skipped; the callback runs on a queued work item with the full count. A
            // request equal to or larger than the room goes to the combined async write.
            if (tillBufferFull > count)
            {
                WriteToBuffer(buffer, offset, count, false);
                ThreadUtils.QueueWorkItem(() =>
                    onWriteComplete(this, IoStatus.Success, buffer, count, cookie));
                return;
            }
            HandleWriteRequestLargerThanBufferAsync(buffer, offset, count, onWriteComplete, cookie);
        }

        private void HandleWriteRequestLargerThanBufferAsync(byte[] buffer, int offset, int count,
            FileIoEventHandler onWriteComplete, object cookie)
        {
            // We need to create a buffer that incorporates the data from both the buffer and the workingBuffer
            byte[] currentBlockBuffer = new byte[currentPositionInBuffer + count];
            // Pending bytes up to the cursor come first, so they reach the file ahead of the
            // caller's data in one write starting at the inner stream's position.
            Buffer.BlockCopy(workingBuffer, 0, currentBlockBuffer, 0, currentPositionInBuffer);
            Buffer.BlockCopy(buffer, offset, currentBlockBuffer, currentPositionInBuffer, count);

            // BytesFromBuffer lets the completion separate the caller's bytes from the pending
            // bytes sent with them.
            var callerState = new AsyncCallerState
            {
                Buffer = buffer,
                BytesFromBuffer = currentPositionInBuffer,
                Cookie = cookie,
                EventHandler = onWriteComplete,
                BufferOffset = offset,
                TotalBytesRequested = count,
            };

            fileStream.BeginWrite(currentBlockBuffer, 0, currentBlockBuffer.Length, OnWriteAsyncComplete,
                callerState);
        }

        private void OnWriteAsyncComplete(IFileStream source, IoStatus status, byte[] buffer, int byteCount,
            object cookie)
        {
            var callerState = cookie as AsyncCallerState;

            // BytesFromBuffer came from a write-mode cursor and is not negative, so the Math.Max
            // equals byteCount; once the cursor reaches the mark, the array is reset as empty.
            currentPositionInBuffer += Math.Max(byteCount - callerState.BytesFromBuffer, byteCount);

            if (currentPositionInBuffer >= maxPositionInBuffer)
            {
                currentPositionInBuffer = 0;
                maxPositionInBuffer = 0;
            }
            // Pending bytes were counted when buffered, so only the caller's share moves the
            // position and is reported. With 1000 pending and 70000 requested, 71000 are written,
            // and 70000 are added and reported.
            positionInFile += byteCount - callerState.BytesFromBuffer;

            callerState.EventHandler(this, status, callerState.Buffer, byteCount - callerState.BytesFromBuffer,
                callerState.Cookie);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            ChangeStateToReadMode();
            // Requests larger than the array are served from the cache only until it is drained;
            // the rest goes to the inner stream.
            if (count > workingBuffer.Length)
            {
                return HandleReadRequestLargerThanBuffer(buffer, offset, count);
            }
            return HandleReadRequestedSmallerThanBuffer(buffer, offset, count);
        }

        private void ChangeStateToReadMode()
        {
            if (currentOperation != IoOperation.ExclusiveRead)
            {
                // Flushing writes pending bytes and seeks the inner stream to the logical
                // position; the cache is emptied so the next read fills from there.
                FlushInternalBuffers();
                DisposeReadBuffer();
                currentOperation = IoOperation.ExclusiveRead;
                currentPositionInBuffer = 0;
                maxPositionInBuffer = 0;
            }
        }

        private int HandleReadRequestedSmallerThanBuffer(byte[] buffer, int offset, int count)
        {
            int availableBytesInBuffer = AvailableBytesInBuffer();
            // The disposed check keeps a zero-byte request away from a cursor of -1, which
            // Buffer.BlockCopy would reject as a source offset.
            if (!IsBufferDisposed() && count <= availableBytesInBuffer)
            {
                HandleInternalBufferHasItAll(buffer, offset, count);
                return count;
            }
            return InternalBufferDoesNotHaveItAll(availableBytesInBuffer, buffer, offset, count);
        }

        private int InternalBufferDoesNotHaveItAll(int availableBytesInBuffer, byte[] buffer, int offset, int count)
        {
            // Cached bytes are copied first, then one refill supplies the rest, so the result is
            // short when the refill returns less. With 100 cached, a 64K array and 4096 requested,
            // 100 are copied, the array refills, 3996 more are copied and 4096 is returned.
            if (availableBytesInBuffer > 0)
            {
                BufferCopy(buffer, offset, availableBytesInBuffer);
            }

            int currentBufferSize;
            // An empty refill means end of file; only the cached bytes are returned, or 0 if there
            // were none.
            if ((currentBufferSize = FillBuffer()) == 0)
                return availableBytesInBuffer; // EOF

            int requestedBytesLeftToRead = count - availableBytesInBuffer;

            requestedBytesLeftToRead = Math.Min(requestedBytesLeftToRead, currentBufferSize);

            BufferCopy(buffer, offset + availableBytesInBuffer, requestedBytesLeftToRead);

            return availableBytesInBuffer + requestedBytesLeftToRead;
        }

        private void HandleInternalBufferHasItAll(byte[] buffer, int offset, int count)
        {
            BufferCopy(buffer, offset, count);
        }

        private int HandleReadRequestLargerThanBuffer(byte[] buffer, int offset, int count)
        {
            int availableBytesInBuffer = AvailableBytesInBuffer();
            if (availableBytesInBuffer > 0)
            {
                BufferCopy(buffer, offset, availableBytesInBuffer);
            }
            // The remainder goes straight into the caller's array with a single inner read, which
            // may return fewer bytes; the cache stays empty for the next call.
            int bytesRead = fileStream.Read(buffer, offset + availableBytesInBuffer, count - availableBytesInBuffer);
            positionInFile += bytesRead;
            return availableBytesInBuffer + bytesRead;
        }

        private int FillBuffer()
        {
            // Fills from the inner stream's position, just past any earlier cached data; the
            // logical position changes only when bytes are copied out.
            maxPositionInBuffer = fileStream.Read(workingBuffer, 0, workingBuffer.Length);
            currentPositionInBuffer = 0;
            return AvailableBytesInBuffer();
        }

        private void BufferCopy(byte[] buffer, int offset, int count)
        {
            Buffer.BlockCopy(workingBuffer, currentPositionInBuffer, buffer, offset, count);
            currentPositionInBuffer += count;
            positionInFile += count;
        }

        private int AvailableBytesInBuffer()
        {
            // A cursor of -1 would otherwise count one byte more than the mark.
            if (IsBufferDisposed()) return 0;

            return maxPositionInBuffer - currentPositionInBuffer;
        }

        private bool IsBufferDisposed()
        {
            return currentPositionInBuffer == DisposedReadBuffer;
        }

        private void DisposeReadBuffer()
        {
            // Stale cached bytes stop being served; the array itself is kept and reused.
            currentPositionInBuffer = DisposedReadBuffer;
        }

        public void BeginRead(byte[] buffer, int offset, int count, FileIoEventHandler onReadComplete, object cookie)
        {
            ChangeStateToReadMode();

            if (count > workingBuffer.Length)
            {
                HandleReadRequestLargerThanBufferAsync(buffer, offset, count, onReadComplete, cookie);
                return;
            }

            HandleReadRequestedSmallerThanBufferAsync(buffer, offset, count, onReadComplete, cookie);
        }

        private void HandleReadRequestLargerThanBufferAsync(byte[] buffer, int offset, int count,
            FileIoEventHandler onReadComplete, object cookie)
        {
            // Cached bytes are copied synchronously and advance the logical position now; the
            // inner read fills the rest of the caller's range.
            int availableBytesInBuffer = AvailableBytesInBuffer();
            if (availableBytesInBuffer > 0)
            {
                BufferCopy(buffer, offset, availableBytesInBuffer);
            }

            var callerState = new AsyncCallerState
            {
                Cookie = cookie,
                EventHandler = onReadComplete,
                BytesFromBuffer = availableBytesInBuffer,
                TotalBytesRequested = count,
                BufferOffset = offset
            };

            fileStream.BeginRead(buffer, offset + availableBytesInBuffer, count - availableBytesInBuffer,
                OnReadAsyncCompleted, callerState);
        }

        private void HandleReadRequestedSmallerThanBufferAsync(byte[] buffer, int offset, int count,
            FileIoEventHandler onReadComplete, object cookie)
        {

            int availableBytesInBuffer = AvailableBytesInBuffer();
            if (!IsBufferDisposed() && count <= availableBytesInBuffer)
            {
                HandleInternalBufferHasItAll(buffer, offset, count);
                // Served from the cache, so completion is posted to a work item and this call
                // returns before the callback runs.
                ThreadUtils.QueueWorkItem(() =>
                    onReadComplete(this, IoStatus.Success, buffer, count, cookie));
                return;
            }
            InternalBufferDoesNotHaveItAllAsync(availableBytesInBuffer, buffer, offset, count, onReadComplete, cookie);
        }

        private void InternalBufferDoesNotHaveItAllAsync(int availableBytesInBuffer, byte[] buffer, int offset,
            int count,
            FileIoEventHandler onReadComplete, object cookie)
        {
            if (availableBytesInBuffer > 0)
            {
                BufferCopy(buffer, offset, availableBytesInBuffer);
            }

            var callerState = new AsyncCallerState
            {
                Cookie = cookie,
                EventHandler = onReadComplete,
                BytesFromBuffer = availableBytesInBuffer,
                TotalBytesRequested = count,
                BufferOffset = offset,
                Buffer = buffer
            };

            // The refill goes into workingBuffer, and OnFillBufferAsyncComplete rewrites cursor
            // and mark, so no other call may use this stream until the callback has run.
            fileStream.BeginRead(workingBuffer, 0, workingBuffer.Length, OnFillBufferAsyncComplete,
                callerState);
        }

        private void OnFillBufferAsyncComplete(IFileStream source, IoStatus status, byte[] buffer, int byteCount,
            object cookie)
        {
            // The status is passed on unchanged, and the bytes copied depend only on byteCount, so
            // a refill of 0 reports just the cached bytes. With 100 cached, 4096 requested and
            // 2000 refilled, 2000 more are copied and 2100 is reported.
            int bufferSize = byteCount;
            var callerState = (AsyncCallerState)cookie;
            maxPositionInBuffer = byteCount;
            currentPositionInBuffer = 0;
            int requestedBytesLeftToRead = callerState.TotalBytesRequested - callerState.BytesFromBuffer;
            requestedBytesLeftToRead = Math.Min(requestedBytesLeftToRead, bufferSize);
            if (requestedBytesLeftToRead != 0)
                BufferCopy(callerState.Buffer, callerState.BufferOffset + callerState.BytesFromBuffer,
                    requestedBytesLeftToRead);
            callerState.EventHandler(this, status, callerState.Buffer,
                callerState.BytesFromBuffer + requestedBytesLeftToRead, callerState.Cookie);
        }

        private void OnReadAsyncCompleted(IFileStream source, IoStatus status, byte[] buffer, int byteCount,
            object cookie)
        {
            // Only the inner read's bytes are added; the cached share was added when it was
            // copied.
            positionInFile += byteCount;

            var callerState = (AsyncCallerState)cookie;
            callerState.EventHandler(this, status, buffer, byteCount + callerState.BytesFromBuffer,
                callerState.Cookie);
        }

        public void Seek(long offset)
        {
            switch (currentOperation)
            {
                case IoOperation.ExclusiveWrite:
                    SeekDuringWriteOperation(offset);
                    break;
                case IoOperation.ExclusiveRead:
                    SeekDuringReadOperation(offset);
                    break;
            }
        }

        /// <summary>
        /// Any read-mode seek drops the cache, even when the offset is already cached, so the next
        /// read refills from the new offset.
        /// </summary>
        private void SeekDuringReadOperation(long offset)
        {
            positionInFile = offset;
            DisposeReadBuffer();
            fileStream.Seek(offset);
        }

        private void SeekDuringWriteOperation(long offset)
        {
            // Positive for a backward seek, negative for a forward one.
            long reverseDelta = positionInFile - offset;
            positionInFile = offset;
            // A backward seek that stays inside the pending block only moves the cursor and keeps
            // the mark, so later pending bytes are still written. With cursor 500 at 10500, a seek
            // to 10200 sets the cursor to 200; a seek to 11000 or 9900 flushes and leaves the
            // inner stream at the new offset.
            if (SeekedToTheLeftAndStillInWriteBuffer(reverseDelta))
            {
                currentPositionInBuffer -= (int)reverseDelta;
            }
            else
            {
                FlushInternalBuffers();
            }
        }

        private bool SeekedToTheLeftAndStillInWriteBuffer(long reverseDelta)
        {
            return RightFromTheBeginningOfBuffer(reverseDelta) && SeekToTheLeft(reverseDelta);
        }

        private static bool SeekToTheLeft(long reverseDelta)
        {
            return reverseDelta >= 0;
        }

        private bool RightFromTheBeginningOfBuffer(long reverseDelta)
        {
            return reverseDelta <= currentPositionInBuffer;
        }
    }

    /// <summary>
    /// Carries one async call's data through the inner stream's cookie. For writes, BytesFromBuffer
    /// counts the pending bytes placed ahead of the caller's data; for reads, the bytes already
    /// copied from the cache. Buffer is the caller's array.
    /// </summary>
    class AsyncCallerState
    {
        public FileIoEventHandler EventHandler { get; set; }

        public object Cookie { get; set; }

        public int BytesFromBuffer { get; set; }

        public int TotalBytesRequested { get; set; }

        public int BufferOffset { get; set; }

        public byte[] Buffer { get; set; }
    }
}
