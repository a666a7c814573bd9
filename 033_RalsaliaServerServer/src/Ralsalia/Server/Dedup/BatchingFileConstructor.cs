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
    public class BatchingFileConstructor : IAsyncFileConstructor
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
        {
            this.scheduler = scheduler;
            this.fileConstructor = fileConstructor;
            this.batchFileSystem = batchFileSystem;
        }

        public void IncrementFilesToBeWrittenCount()
        {
            lock (sync)
            {
                filesToBeWritten++;
            }
        }

        public void NotifyFileWasWritten(ServerError status)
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

        public void Flush()
        {
            batchFileSystem.Flush();
        }

        public void AsyncStop(ServerError status, Action<ServerError, bool> callback)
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

        public bool Stop(ServerError status)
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

        public void MarkDataNotNeeded(FileProperties properties)
        {
            fileConstructor.MarkDataNotNeeded(properties);
        }

        public void MarkMetaNotNeeded(FileProperties properties)
        {
            fileConstructor.MarkMetaNotNeeded(properties);
        }

        public void SkipData(FileProperties properties, int ioErrorCode)
        {
            fileConstructor.SkipData(properties, ioErrorCode);
        }

        public bool IsDataNeeded(FileProperties properties)
        {
            return fileConstructor.IsDataNeeded(properties);
        }

        public bool IsMetaNeeded(FileProperties properties)
        {
            return fileConstructor.IsMetaNeeded(properties);
        }

        public bool IsVirtualFile(FileProperties properties)
        {
            return fileConstructor.IsVirtualFile(properties);
        }

        public void HandleDataPartArrived(FileProperties properties)
        {
            fileConstructor.HandleDataPartArrived(properties);
        }

        public void HandleMetaPartArrived(FileProperties properties, bool isDir, MetaData metaData)
        {
            fileConstructor.HandleMetaPartArrived(properties, isDir, metaData);
        }

        public void HandleDataPartArrivedAndSkip(FileProperties properties, int ioErrorCode)
        {
            fileConstructor.HandleDataPartArrivedAndSkip(properties, ioErrorCode);
        }

        public MetaData MarkMetaPartArrivedBeforeDataSet(FileProperties properties)
        {
            return fileConstructor.MarkMetaPartArrivedBeforeDataSet(properties);
        }

        public void MarkDataPartValidated(FileProperties properties)
        {
            fileConstructor.MarkDataPartValidated(properties);
        }

        public void MarkMetaPartValidated(FileProperties properties)
        {
            fileConstructor.MarkMetaPartValidated(properties);
        }

        public bool IsDataValidated(FileProperties properties)
        {
            return fileConstructor.IsDataValidated(properties);
        }

        public bool IsMetaValidated(FileProperties properties)
        {
            return fileConstructor.IsMetaValidated(properties);
        }

        public bool HasArrived(FileProperties properties)
        {
            return fileConstructor.HasArrived(properties);
        }

        public IList<string> PopDuplicationList(Signature sourceSignature, SignatureMismatchType signatureMismatchType)
        {
            return fileConstructor.PopDuplicationList(sourceSignature, signatureMismatchType);
        }

        public Dictionary<string, UploadPartiallySucceededInfo> PopSkippedList()
        {
            return fileConstructor.PopSkippedList();
        }
    }
}
