/*
 * Wraps an already opened Win32 file handle as a stream that keeps its own position and issues
 * every read and write as overlapped I/O at that position. BeginRead and BeginWrite pin the
 * caller's buffer and attach an IoCompletionHandler, wrapped in a CallbackTask, to the overlapped
 * structure. When the completion arrives, that handler unpins the buffer, advances the position
 * and calls the caller's callback. Read and Write use a SyncIoTask with a manual-reset event: they
 * finish inline or wait in BlockingExecute, and turn Win32 errors into exceptions that carry path
 * and size details. Timing, byte and seek counters are kept per stream and pushed to the
 * statistics manager when the stream is disposed.
 */
using System;
using System.Threading;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Common.Stat;
using System.Runtime.InteropServices;
using System.IO;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.FileSystem
{
    public class NativeFileStream : IFileStream, IDisposable
    {
        /// <summary>
        /// Carries the state of one asynchronous read or write from BeginRead or BeginWrite to its
        /// completion. That state is the pinned buffer, the requested count, the caller's cookie
        /// and the logging context captured on the issuing thread.
        /// </summary>
        private sealed class IoCompletionHandler
        {
            private static readonly ILogger logger = LogFactory.GetLogger(typeof(IoCompletionHandler));
            private readonly NativeFileStream fileStream;
            private readonly byte[] buffer;
            private readonly GCHandle bufferPin;
            private readonly int requestedCount;
            private readonly object cookie;
            private readonly object logContext;
            private readonly FileIoEventHandler onIoComplete;

            public IoCompletionHandler(NativeFileStream fileStream, byte[] buffer, FileIoEventHandler ioCompleteCallback, GCHandle bufferPin, int requestedCount, object cookie, object logContext)
            {
                this.fileStream = fileStream;
                this.buffer = buffer;
                this.bufferPin = bufferPin;
                this.requestedCount = requestedCount;
                this.cookie = cookie;
                this.logContext = logContext;
                this.onIoComplete = ioCompleteCallback;
            }

            /// <summary>
            /// The pin is released before the callback runs, so the buffer is already unpinned when
            /// the caller sees it. End of file is reported as success with zero bytes; any other
            /// failure is logged and mapped through IoStatus.GetIoStatus. Non-fatal exceptions
            /// thrown from here, including by the callback, are logged and not passed on.
            /// </summary>
            public void ReadComplete(int bytesRead, bool success, int errorCode)
            {
                bufferPin.Free();
                fileStream.nativeStatistics.DecPinnedObjects();
                Logger.Logger.SetContext(logContext);
                try
                {
                    if (!success)
                    {
                        if (errorCode == ErrorHandleEof)
                        {
                            success = true;
                            bytesRead = 0;
                        }
                        else
                        {
                            logger.ErrorFormat("Error reading file {0}: {1}-{2}", fileStream.path, errorCode,
                                               Win32Error.GetErrorString(errorCode));
                        }
                    }

                    // pos moves by the bytes actually read, so the next request issued after this
                    // completion starts right after them.
                    fileStream.pos += bytesRead;
                    fileStream.totalReadBytesAsyncReceived += bytesRead;

                    onIoComplete(fileStream, success ? IoStatus.Success : IoStatus.GetIoStatus(errorCode), buffer, bytesRead, cookie);
                }
                catch (Exception e)
                {
                    if (ExceptionUtils.IsExceptionFatal(e))
                    {
                        throw;
                    }
                    logger.Error(string.Format("Unexpected exception at ReadComplete for the file: {0}", fileStream.Path), e);
                }
                finally
                {
                    Logger.Logger.ClearContext();
                }
            }

            /// <summary>
            /// Unlike ReadComplete, pos and the received counter are advanced before the logging
            /// context is set, whether or not the write succeeded. A successful write shorter than
            /// requestedCount is reported as IoStatus.IncompleteWrite rather than Success.
            /// </summary>
            public void WriteComplete(int bytesWritten, bool success, int errorCode)
            {
                bufferPin.Free();
                fileStream.nativeStatistics.DecPinnedObjects();
                fileStream.pos += bytesWritten;
                fileStream.totalWriteBytesAsyncReceived += bytesWritten;
                Logger.Logger.SetContext(logContext);
                try
                {
                    if (!success)
                    {
                        logger.ErrorFormat("Error writing to file {0}: {1}-{2}", fileStream.path, errorCode, Win32Error.GetErrorString(errorCode));
                    }
                    else
                    {
                        if (bytesWritten < requestedCount)
                        {
                            logger.ErrorFormat("Error writing all requested bytes to file '{0}'. Wrote {1} out of {2}",
                                               fileStream.path, bytesWritten, requestedCount);
                            onIoComplete(fileStream, IoStatus.IncompleteWrite, buffer, bytesWritten, cookie);
                            return;
                        }
                    }

                    onIoComplete(fileStream, success ? IoStatus.Success : IoStatus.GetIoStatus(errorCode), buffer, bytesWritten, cookie);
                }
                catch (Exception e)
                {
                    if (ExceptionUtils.IsExceptionFatal(e))
                    {
                        throw;
                    }
                    logger.Error(string.Format("Unexpected exception at WriteComplete for the file: {0}", fileStream.Path), e);
                }
                finally
                {
                    Logger.Logger.ClearContext();
                }
            }
        }

        /// <summary>
        /// Holds the outcome of one synchronous Read or Write so the calling thread can inspect
        /// BytesTransferred, Success and ErrorCode after the operation finishes, either inline or
        /// in BlockingExecute.
        /// </summary>
        private sealed class SyncIoTask : IoThreadPoolTask
        {
            // Each SyncIoTask gets sealed twice. Once from the background thread and once from us.
            // This way we know when the object won't be accessed ever again and we can delete it and all
            // the resources it owns, e.g. Overlapped object.
            private const long NumExpectedSealCalls = 2;

            private long sealed_ = 0L;

            public int BytesTransferred { get; private set; }

            public bool Success { get; private set; }

            public int ErrorCode { get; private set; }

            public SyncIoTask()
            {
            }

            public override void Execute(int size, bool success, int errorCode)
            {
                BytesTransferred = size;
                Success = success;
                ErrorCode = errorCode;
            }

            /// <summary>
            /// Only the call that brings the count to 2 returns true, so exactly one of the two
            /// sealers sees true. Read and Write free the overlapped structure only when their own
            /// call is that one.
            /// </summary>
            public override bool Seal()
            {
                long newSealCount = Interlocked.Increment(ref sealed_);
                return newSealCount == NumExpectedSealCalls;
            }

            public override bool IsSyncTask
            {
                get { return true; }
            }
        }

        /// <summary>
        /// Adapts an IoCallback (here one of IoCompletionHandler's completion methods) to the pool
        /// task type; its single Seal call always returns true.
        /// </summary>
        private sealed class CallbackTask : IoThreadPoolTask
        {
            private readonly IoCallback callback;

            public CallbackTask(IoCallback callback)
            {
                this.callback = callback;
            }

            public override void Execute(int size, bool success, int errorCode)
            {
                callback(size, success, errorCode);
            }

            public override bool Seal()
            {
                return true;
            }

            public override bool IsSyncTask
            {
                get { return false; }
            }
        }

        private delegate void IoCallback(int size, bool success, int errorCode);

        private static readonly ILogger logger = LogFactory.GetLogger(typeof (NativeFileStream));
        private static readonly StatManager<CounterNames> statMgr = StatManager<CounterNames>.Instance;
        /// <summary>
        /// DateTime ticks are 100 ns, so dividing tick totals by 10 gives microseconds for the
        /// batches sent in FlushStatistics.
        /// </summary>
        private const int TicksInMicroSec = 10;
        /// <summary>
        /// These are the Win32 ERROR_HANDLE_EOF and ERROR_IO_PENDING codes. The first is turned
        /// into a zero-byte result; the second means the overlapped operation is still in flight
        /// and is not an error.
        /// </summary>
        private const int ErrorHandleEof = 38;
        private const int ErrorIoPending = 997;

        private readonly string path;
        private readonly IntPtr handle;
        private readonly IWin32 win32;
        private readonly DateTime openTimestamp;
        private readonly NativeStatistics nativeStatistics;

        /// <summary>
        /// The requested and received byte totals and the seek figures are read only by
        /// ShowPosSizeInfo, for diagnostics.
        /// </summary>
        private int totalReadBytesSyncRequested;
        private int totalWriteBytesSyncRequested;
        private int totalReadBytesAsyncRequested;
        private int totalWriteBytesAsyncRequested;

        private int totalReadBytesSyncReceived;
        private int totalWriteBytesSyncReceived;
        private int totalReadBytesAsyncReceived;
        private int totalWriteBytesAsyncReceived;

        private int seekCount;
        private int seekTotalSkip;

        /// <summary>
        /// Time and call totals per operation kind, sent to statMgr once, in FlushStatistics.
        /// </summary>
        private long totalReadTimeTicks;
        private long totalReadCalls;

        private long totalWriteTimeTicks;
        private long totalWriteCalls;

        private long totalLockTimeTicks;
        private long totalLockCalls;

        /// <summary>
        /// Logical file offset used for every overlapped request. It is not the Win32 file pointer;
        /// only SetLength moves that pointer.
        /// </summary>
        private long pos;

        private bool closed = false;

        /// <summary>
        /// The handle is attached to the thread pool before any request is issued. From then on the
        /// stream closes it, in Dispose or in the finalizer.
        /// </summary>
        public NativeFileStream(string path, IntPtr handle, IWin32 win32, IIoThreadPool threadPool)
        {
            this.path = path;
            this.handle = handle;
            this.win32 = win32;
            this.nativeStatistics = Singletone<NativeStatistics>.CreateInstance();
            this.openTimestamp = DateTime.Now;
            threadPool.AttachFileHandleToPool(handle);
        }

        /// <summary>
        /// The request offset is the current pos, and pos only advances when ReadComplete runs. So
        /// a second BeginRead issued before the first completes reads from the same offset, unless
        /// Seek is called in between. A negative count throws after diagnostics are logged.
        /// </summary>
        public void BeginRead(byte[] buffer, int offset, int count, FileIoEventHandler onReadComplete, object cookie)
        {
            if (count < 0)
            {
                this.ShowPosSizeInfo(count);
                throw new ArgumentException("Read count must be positive.");
            }

            totalReadBytesAsyncRequested += count;
            var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            nativeStatistics.IncPinnedObjects();
            var ioCompleted = new IoCompletionHandler(this, buffer, onReadComplete, pin, count, cookie, Logger.Logger.GetContext());
            var overlapped = AllocateOverlappedForAsync(ioCompleted.ReadComplete);
            uint bytesRead;
			// The native address is the pinned base plus offset. A true return or ERROR_IO_PENDING
			// leaves the pin and handler alive for ReadComplete to release.
			if (!this.win32.ReadFile(handle, new IntPtr(pin.AddrOfPinnedObject().ToInt64() + offset), (uint)count, out bytesRead, overlapped))
            {
                var err = this.win32.GetLastWin32Error();
                if (err != ErrorIoPending)
                {
                    // The request never started, so no completion will come; the overlapped
                    // structure and the pin are released here.
                    this.FreeOverlapped(overlapped);
                    pin.Free();
                    nativeStatistics.DecPinnedObjects();

                    if (err == ErrorHandleEof)
                    {
                        // End of file at issue time is still reported through the callback, as
                        // success with zero bytes; the callback is queued rather than called
                        // inline.
                        ThreadUtils.QueueWorkItem(() => onReadComplete(this, IoStatus.Success, buffer, 0, cookie));
                        return;
                    }

                    try
                    {
                        Win32Error.ThrowProperIo(err);
                    }
                    catch (Exception e)
                    {
                        e.Data[@"path"] = this.path;
                        e.Data[@"buffer.Length"] = buffer.Length;
                        e.Data[@"offset"] = offset;
                        e.Data[@"count"] = count;
                        throw;
                    }
                }
            }
        }

        private void FreeOverlapped(IntPtr overlapped)
        {
            this.nativeStatistics.DecOverlappedObjects();
            win32.FreeOverlapped(overlapped);
        }

        private void ShowPosSizeInfo(int count)
        {
            long actualSize;
            if (!win32.GetFileSizeEx(handle, out actualSize))
            {
                logger.ErrorFormat("Unable to determine file size");
            }

            logger.ErrorFormat("BeginRead called with count {0}, actual pos {1}, actual size {2}, Pos {3}, Length {4}", count, pos, actualSize, this.Position, this.Length);
            logger.ErrorFormat("ReadReq - Sync {0} Async {1}. WriteReq - Sync {2} Async {3}", totalReadBytesSyncRequested, totalReadBytesAsyncRequested,
                               totalWriteBytesSyncRequested, totalWriteBytesAsyncRequested);
            logger.ErrorFormat("ReadRes - Sync {0} Async {1}. WriteRes - Sync {2} Async {3}", totalReadBytesSyncReceived, totalReadBytesAsyncReceived,
                               totalWriteBytesSyncReceived, totalWriteBytesAsyncReceived);
            logger.ErrorFormat("Seek Count {0} Total Skip {1}", seekCount, seekTotalSkip);
        }

        /// <summary>
        /// Follows the same flow as BeginRead, but with no end-of-file case. WriteComplete releases
        /// the pin, and the data is written at the current pos.
        /// </summary>
        public void BeginWrite(byte[] buffer, int offset, int count, FileIoEventHandler onWriteComplete, object cookie)
        {
            totalWriteBytesAsyncRequested += count;
            var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            nativeStatistics.IncPinnedObjects();
            var ioCompleted = new IoCompletionHandler(this, buffer, onWriteComplete, pin, count, cookie, Logger.Logger.GetContext());
            var overlapped = AllocateOverlappedForAsync(ioCompleted.WriteComplete);
            uint bytesWritten;
			if (!this.win32.WriteFile(handle, new IntPtr(pin.AddrOfPinnedObject().ToInt64() + offset), (uint) count, out bytesWritten, overlapped))
            {
                int err = this.win32.GetLastWin32Error();
                if (err != ErrorIoPending)
                {
                    this.FreeOverlapped(overlapped);
                    pin.Free();
                    nativeStatistics.DecPinnedObjects();

                    try
                    {
                        Win32Error.ThrowProperIo(err);
                    }
                    catch (Exception e)
                    {
                        e.Data[@"path"] = path;
                        e.Data[@"buffer.Length"] = buffer.Length;
                        e.Data[@"count"] = count;
                        e.Data[@"offset"] = offset;
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Blocking write at pos. If WriteFile completes at once, the task is filled inline; if it
        /// reports pending, BlockingExecute waits on the event. pos and the received counter grow
        /// by the bytes transferred before the short-write check, so after an
        /// IncompleteWriteException pos points just past the bytes that were written. The time
        /// sample is recorded only when no exception is thrown.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            var start = DateTime.Now;
            totalWriteBytesSyncRequested += buffer.Length;
            totalWriteBytesSyncRequested += count;
            var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            nativeStatistics.IncPinnedObjects();
            var eventHandle = IntPtr.Zero;

            try
            {
                var task = CreateSyncTask();
                // Manual-reset event that starts unsignalled; it is placed in the overlapped
                // structure for BlockingExecute to wait on, and the finally block closes it.
                eventHandle = win32.CreateEvent(IntPtr.Zero, true, false, null);
                if (eventHandle == IntPtr.Zero)
                {
                    try
                    {
                        Win32Error.ThrowProperIo(win32.GetLastWin32Error());
                    }
                    catch (Exception e)
                    {
                        e.Data[@"path"] = path;
                        e.Data[@"count"] = count;
                        throw;
                    }
                }

                var overlapped = this.AllocOverlapped(pos, eventHandle, task);
                uint bytesWritten;
				var executed = this.win32.WriteFile(handle, new IntPtr(pin.AddrOfPinnedObject().ToInt64() + offset), (uint) count, out bytesWritten, overlapped);
                if (executed)
                {
                    task.Execute((int) bytesWritten, true, 0);
                }
                else
                {
                    var lastError = this.win32.GetLastWin32Error();
                    if (lastError != ErrorIoPending)
                    {
                        // Non-pending failure: no completion will arrive, so the overlapped
                        // structure is freed here before throwing. The finally block frees the
                        // pin.
                        this.FreeOverlapped(overlapped);
                        try
                        {
                            Win32Error.ThrowProperIo(lastError);
                        }
                        catch (Exception e)
                        {
                            e.Data[@"path"] = path;
                            e.Data[@"count"] = count;
                            throw;
                        }
                    }

                    BlockingExecute(task, eventHandle, overlapped);
                }

                if (task.Seal())
                {
                    this.FreeOverlapped(overlapped);
                }

                if (!task.Success)
                {
                    try
                    {
                        Win32Error.ThrowProperIo(task.ErrorCode);
                    }
                    catch (Exception e)
                    {
                        e.Data[@"path"] = path;
                        e.Data[@"count"] = count;
                        throw;
                    }
                }

                pos += task.BytesTransferred;
                totalWriteBytesSyncReceived += task.BytesTransferred;

                if (task.BytesTransferred > count)
                {
                    throw new InvalidOperationException("Wrote more than requested. Requested: " + count + " Received: " + task.BytesTransferred + " Sync: " + executed);
                }

                if (task.BytesTransferred < count)
                {
                    var err = new IncompleteWriteException(string.Format("Only managed to write {0} bytes out of {1} requested.", task.BytesTransferred, count));
                    err.Data[@"path"] = path;
                    err.Data[@"count"] = count;
                    throw err;
                }
            }
            finally
            {
                pin.Free();
                nativeStatistics.DecPinnedObjects();
                if (eventHandle != IntPtr.Zero)
                {
                    win32.CloseHandle(eventHandle);
                }
            }

            this.AddWriteTimeSample(start);
        }

        private void AddWriteTimeSample(DateTime start)
        {
            totalWriteTimeTicks += (DateTime.Now - start).Ticks;
            ++totalWriteCalls;
        }

        /// <summary>
        /// Blocking read at pos, with the same structure as Write. End of file, whether reported by
        /// ReadFile or by the finished task, returns 0 without moving pos or recording a time
        /// sample. The returned count is checked against buffer.Length.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            var start = DateTime.Now;
            if (count < 0)
            {
                this.ShowPosSizeInfo(count);
                throw new ArgumentException("Read count must be positive.");
            }
            totalReadBytesSyncRequested += buffer.Length;
            var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            nativeStatistics.IncPinnedObjects();
            var eventHandle = IntPtr.Zero;

            try
            {
                var task = CreateSyncTask();
                eventHandle = win32.CreateEvent(IntPtr.Zero, true, false, null);
                if (eventHandle == IntPtr.Zero)
                {
                    try
                    {
                        Win32Error.ThrowProperIo(win32.GetLastWin32Error());
                    }
                    catch (Exception e)
                    {
                        e.Data[@"path"] = path;
                        e.Data[@"buffer.Length"] = buffer.Length;
                        e.Data[@"offset"] = offset;
                        e.Data[@"count"] = count;
                        throw;
                    }
                }

                var overlapped = this.AllocOverlapped(pos, eventHandle, task);
                uint bytesRead;
				var executed = this.win32.ReadFile(handle, new IntPtr(pin.AddrOfPinnedObject().ToInt64() + offset), (uint) count, out bytesRead, overlapped);
                if (executed)
                {
                    task.Execute((int) bytesRead, true, 0);
                }
                else
                {
                    var lastError = this.win32.GetLastWin32Error();
                    if (lastError != ErrorIoPending)
                    {
                        this.FreeOverlapped(overlapped);
                        if (lastError == ErrorHandleEof)
                        {
                            // End of file at issue time: the overlapped structure was freed just
                            // above, and the finally block releases the event and the pin.
                            return 0;
                        }
                        try
                        {
                            Win32Error.ThrowProperIo(lastError);
                        }
                        catch (Exception e)
                        {
                            e.Data[@"path"] = path;
                            e.Data[@"buffer.Length"] = buffer.Length;
                            e.Data[@"offset"] = offset;
                            e.Data[@"count"] = count;
                            throw;
                        }
                    }

                    BlockingExecute(task, eventHandle, overlapped);
                }

                if (task.Seal())
                {
                    this.FreeOverlapped(overlapped);
                }

                if (!task.Success)
                {
                    if (task.ErrorCode == ErrorHandleEof)
                    {
                        return 0;
                    }
                    try
                    {
                        Win32Error.ThrowProperIo(task.ErrorCode);
                    }
                    catch (Exception e)
                    {
                        e.Data[@"path"] = path;
                        e.Data[@"buffer.Length"] = buffer.Length;
                        e.Data[@"offset"] = offset;
                        e.Data[@"count"] = count;
                        throw;
                    }
                }

                pos += task.BytesTransferred;
                totalReadBytesSyncReceived += task.BytesTransferred;

                if (task.BytesTransferred > buffer.Length)
                {
                    throw new InvalidOperationException("Read more than requested. Requested: " + buffer.Length + " Received: " + task.BytesTransferred + " Sync: " + executed);
                }

                this.AddReadTimeSample(start);
				return task.BytesTransferred;
            }
            finally
            {
                pin.Free();
                nativeStatistics.DecPinnedObjects();
                if (eventHandle != IntPtr.Zero)
                {
                    win32.CloseHandle(eventHandle);
                }
            }
        }

        private void AddReadTimeSample(DateTime start)
        {
            totalReadTimeTicks += (DateTime.Now - start).Ticks;
            ++totalReadCalls;
        }

        /// <summary>
        /// Waits with no timeout (uint.MaxValue is INFINITE), then fetches the transfer result with
        /// GetOverlappedResult. Any wait outcome other than WaitObject0 is logged and recorded as a
        /// failed task with zero bytes and the last Win32 error; the caller then throws based on
        /// that error code.
        /// </summary>
        private void BlockingExecute(SyncIoTask task, IntPtr eventHandle, IntPtr overlapped)
        {
            bool opResult = false;
            uint opId = 0;

            var res = this.win32.WaitForSingleObject(eventHandle, uint.MaxValue);
            switch ((Win32.WaitCompletionReason)res)
            {
                case Win32.WaitCompletionReason.WaitObject0:
                    opResult = this.win32.GetOverlappedResult(handle, overlapped, out opId, true);
                    break;
                case Win32.WaitCompletionReason.WaitAbandoned:
                case Win32.WaitCompletionReason.WaitTimeout:
                case Win32.WaitCompletionReason.WaitFailed:
                    logger.ErrorFormat("Wait failed with error " + (Win32.WaitCompletionReason)res);
                    break;
                default:
                    logger.ErrorFormat("Wait returned unexpected value " + res);
                    break;
            }

            // Read on every path; callers check task.Success before they use ErrorCode.
            var opErr = this.win32.GetLastWin32Error();
            task.Execute((int) opId, opResult, opErr);
        }

        /// <summary>
        /// Only the logical position changes; no system call is made. Example: with pos 100,
        /// Seek(40) adds -60 to seekTotalSkip and sets pos to 40.
        /// </summary>
        public void Seek(long offset)
        {
            ++seekCount;
            seekTotalSkip += unchecked((int)(offset - pos));
            pos = offset;
        }

        public void Lock(long offset, long len)
        {
            var start = DateTime.Now;
            // LockFile takes 64-bit values as low and high 32-bit halves. Example: offset
            // 4294967301 gives lowOffset 5 and highOffset 1.
            var lowOffset = (uint)offset;
            var highOffset = (uint)(offset >> 32);
            var lowLen = (uint)len;
            var highLen = (uint)(len >> 32);
			if (!this.win32.LockFile(handle, lowOffset, highOffset, lowLen, highLen))
            {
                try
                {
                    Win32Error.ThrowProperIo();
                }
                catch (Exception e)
                {
                    e.Data[@"path"] = path;
                    e.Data[@"offset"] = offset;
                    e.Data[@"len"] = len;
                    throw;
                }
            }

            this.AddLockTimeSample(start);
        }

        private void AddLockTimeSample(DateTime start)
        {
            totalLockTimeTicks += (DateTime.Now - start).Ticks;
            ++totalLockCalls;
        }

        /// <summary>
        /// Splits offset and length the same way as Lock; UnlockFile needs the exact region of an
        /// earlier lock.
        /// </summary>
        public void Unlock(long offset, long len)
        {
            var lowOffset = (uint)offset;
            var highOffset = (uint)(offset >> 32);
            var lowLen = (uint)len;
            var highLen = (uint)(len >> 32);
			if (!this.win32.UnlockFile(handle, lowOffset, highOffset, lowLen, highLen))
            {
                try
                {
                    Win32Error.ThrowProperIo();
                }
                catch (Exception e)
                {
                    e.Data[@"path"] = path;
                    e.Data[@"offset"] = offset;
                    e.Data[@"len"] = len;
                    throw;
                }
            }
        }

        public void Flush()
        {
			if (!this.win32.FlushFileBuffers(this.handle))
            {
                try
                {
                    Win32Error.ThrowProperIo();
                }
                catch (Exception e)
                {
                    e.Data[@"path"] = this.path;
                    throw;
                }
            }
        }

        public string Path
        {
            get { return path; }
        }

        /// <summary>
        /// Queries the current file size on every call, independent of pos.
        /// </summary>
        public long Length
        {
            get
            {
                long size;
				if (!this.win32.GetFileSizeEx(this.handle, out size))
                {
                    try
                    {
                        Win32Error.ThrowProperIo();
                    }
                    catch (Exception e)
                    {
                        e.Data[@"path"] = path;
                        throw;
                    }
                }

                return size;
            }
        }

        public long Position
        {
            get { return pos; }
        }

        public void SetMetadata(MetaData metaData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Moves the Win32 file pointer to length, sets the end of file there with SetEndOfFile,
        /// then moves the pointer back to pos in finally. pos itself is not changed, so it can end
        /// up past the new end.
        /// </summary>
        public void SetLength(long length)
        {
            if (!this.win32.SetFilePointerEx(handle, length, IntPtr.Zero, Win32.MoveMethod.FileBegin))
            {
                Win32Error.ThrowProperIo();
            }

            try
            {
                if (!this.win32.SetEndOfFile(handle))
                {
                    Win32Error.ThrowProperIo();
                }
            }
            finally
            {
                if (!this.win32.SetFilePointerEx(handle, pos, IntPtr.Zero, Win32.MoveMethod.FileBegin))
                {
                    Win32Error.ThrowProperIo();
                }
            }
        }

        public void SetHints(FileStreamFlags flags)
        {
            // Intentionally left blank
        }

        public FileStreamFlags GetHints()
        {
            return FileStreamFlags.None;
        }

        /// <summary>
        /// No signature is stored; callers always get the default value.
        /// </summary>
        public Signature Signature
        {
            get { return default(Signature); }
        }

        public void SetSignature(Signature sig)
        {
        }

        /// <summary>
        /// Callback-style close: any exception from Close is logged and reported as
        /// IoStatus.IoError, and the finally block calls onCloseStreamComplete in every case.
        /// </summary>
        public void Close(Action<IoStatus> onCloseStreamComplete)
        {
            var status = IoStatus.Success;
            try
            {
                Close();
            }
            catch (Exception e)
            {
                logger.Error("Failed closing file stream", e);
                status = IoStatus.IoError;
            }
            finally
            {
                onCloseStreamComplete(status);
            }
        }

        private static SyncIoTask CreateSyncTask()
        {
            return new SyncIoTask();
        }

        /// <summary>
        /// The request offset is fixed from pos at allocation time. No event is set, because the
        /// completion goes through the CallbackTask rather than a wait.
        /// </summary>
        private IntPtr AllocateOverlappedForAsync(IoCallback callback)
        {
            var obj = new CallbackTask(callback);
            return AllocOverlapped(pos, IntPtr.Zero, obj);
        }

        /// <summary>
        /// Each allocation increments the overlapped counter that FreeOverlapped decrements, so the
        /// two calls must stay paired.
        /// </summary>
        private IntPtr AllocOverlapped(long offset, IntPtr eventHandle, object extra)
        {
            nativeStatistics.IncOverlappedObjects();
            return this.win32.AllocOverlapped(offset, eventHandle, extra);
        }

        public void Close()
        {
            Dispose();
        }

        /// <summary>
        /// The body runs once; after that the closed flag leaves only the log line. Finalization is
        /// suppressed first, so a failed CloseHandle is only logged and the finalizer does not
        /// retry it. Close time and the stream's counters are reported on this first call.
        /// </summary>
        public void Dispose()
        {
            logger.VerboseFormat("Close file {0}", this.path);
            if (!this.closed)
            {
                var start = DateTime.Now;
                GC.SuppressFinalize(this);
                if (!this.win32.CloseHandle(this.handle))
                {
                    logger.WarnFormat("Failed to close handle '{0}'", this.path);
                }

                this.closed = true;
                statMgr.AddTimeSample(CounterNames.FileSystemCloseTime, start);
                this.FlushStatistics();
            }
        }

        /// <summary>
        /// Sends read, write and lock totals in microseconds with their call counts. Example:
        /// 250000 ticks over 5 calls becomes 25000 µs for 5 calls.
        /// </summary>
        private void FlushStatistics()
        {
            nativeStatistics.Flush();
            statMgr.AddBatch(CounterNames.FileSystemReadTime, totalReadTimeTicks / TicksInMicroSec, totalReadCalls);
            statMgr.AddBatch(CounterNames.FileSystemWriteTime, totalWriteTimeTicks / TicksInMicroSec, totalWriteCalls);
            statMgr.AddBatch(CounterNames.FileSystemLockTime, totalLockTimeTicks / TicksInMicroSec, totalLockCalls);
        }

        /// <summary>
        /// Runs only when Dispose never did. It closes the handle without the statistics flush and
        /// logs the time of day the stream was opened.
        /// </summary>
        ~NativeFileStream()
        {
            win32.CloseHandle(handle);
            logger.WarnFormat(@"File handle has not been disposed and is closed via finalizer. Path=""{0}"", Opened on: {1}", path, openTimestamp.ToString("HH:mm:ss.fff"));
        }
    }
}
