using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Time;

namespace Ralsalia.Server.Dedup
{
    /// <summary>
    /// A file constructor whose files are written through a batching file system: closing a file
    /// only queues its write, so the constructor counts the writes still under way. A stop waits
    /// until each of them is reported written, flushes the batch file system and then stops the
    /// inner constructor, on a scheduler thread rather than on the thread that reported the last
    /// write. A write that failed makes the stop report that failure.
    /// </summary>
    public class BatchingFileConstructor : EmptyAsyncFileConstructor
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BatchingFileConstructor));

        private readonly IScheduler scheduler;
        private readonly IFileConstructor fileConstructor;
        private readonly IBatchFileSystem batchFileSystem;
        private readonly object sync = new object();

        private int filesToBeWritten;
        private ServerError writeError = ServerError.Success;
        private ServerError stopStatus;
        private Action<ServerError, bool> stopCallback;

        public BatchingFileConstructor(IScheduler scheduler, IFileConstructor fileConstructor, IBatchFileSystem batchFileSystem)
            : base(fileConstructor)
        {
            this.scheduler = scheduler;
            this.fileConstructor = fileConstructor;
            this.batchFileSystem = batchFileSystem;
        }

        public override void IncrementFilesToBeWrittenCount()
        {
            lock (sync)
            {
                filesToBeWritten++;
            }
        }

        public override void NotifyFileWasWritten(ServerError status)
        {
            bool finishStop;
            lock (sync)
            {
                filesToBeWritten--;
                if (!status.IsSuccess && writeError.IsSuccess)
                {
                    writeError = status;
                }
                finishStop = filesToBeWritten == 0 && stopCallback != null;
            }
            if (finishStop)
            {
                ScheduleStop();
            }
        }

        public override void Flush()
        {
            batchFileSystem.Flush();
        }

        public override void AsyncStop(ServerError status, Action<ServerError, bool> callback)
        {
            bool finishStop;
            lock (sync)
            {
                stopStatus = status;
                stopCallback = callback;
                finishStop = filesToBeWritten == 0;
            }
            if (finishStop)
            {
                ScheduleStop();
            }
            else
            {
                logger.DebugFormat("Stop waits for {0} batched file writes", filesToBeWritten);
            }
        }

        public override bool Stop(ServerError status)
        {
            Flush();
            return fileConstructor.Stop(status);
        }

        private void ScheduleStop()
        {
            ITimer timer = scheduler.Schedule(t =>
            {
                t.Stop();
                t.Dispose();
                FinishStop();
            }, Logger.GetContext());
            timer.DueTime = TimeSpan.Zero;
            timer.Period = TimeSpan.FromMilliseconds(-1);
            timer.Reset();
        }

        private void FinishStop()
        {
            Action<ServerError, bool> callback;
            ServerError status;
            lock (sync)
            {
                callback = stopCallback;
                stopCallback = null;
                status = stopStatus.IsSuccess ? writeError : stopStatus;
            }
            if (callback == null)
            {
                return;
            }

            bool success;
            try
            {
                success = Stop(status);
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }
                logger.Warn("Failed to stop the batching file constructor", e);
                success = false;
            }
            callback(status, success);
        }
    }
}
