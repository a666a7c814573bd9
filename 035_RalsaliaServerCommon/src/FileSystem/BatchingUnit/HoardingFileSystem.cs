using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.FileSystem.BatchingUnit
{
    /// <summary>
    /// A batch store that hoards the exist and read requests made while a batch of the same kind
    /// is out, and asks the store it wraps for all of them in the next batch. The other calls go
    /// straight through.
    /// </summary>
    public class HoardingFileSystem : IBatchFileSystem
    {
        private readonly IBatchFileSystem fileSystem;
        private readonly Hoard<bool> exists;
        private readonly Hoard<byte[]> reads;

        public HoardingFileSystem(IBatchFileSystem fileSystem, ICallbackManagerCreator callbacksManagerCreator)
        {
            this.fileSystem = fileSystem;
            exists = new Hoard<bool>(callbacksManagerCreator.CreateExistCallbackManager(), batch =>
            {
                var existing = new HashSet<FileProperties>(fileSystem.BatchExists(batch));
                return batch.Distinct().ToDictionary(file => file, existing.Contains);
            });
            reads = new Hoard<byte[]>(callbacksManagerCreator.CreateReadCallbackManager(), batch =>
            {
                IDictionary<FileProperties, byte[]> read = fileSystem.BatchRead(batch);
                return batch.Distinct().ToDictionary(file => file, file => read.ContainsKey(file) ? read[file] : null);
            });
        }

        public IList<FileProperties> BatchExists(IList<FileProperties> fileProperties)
        {
            IDictionary<FileProperties, bool> answer = exists.Request(fileProperties);
            return fileProperties.Where(file => answer[file]).ToList();
        }

        public IDictionary<FileProperties, byte[]> BatchRead(IList<FileProperties> files)
        {
            return reads.Request(files);
        }

        public void BatchExistsAsync(ExistFileObject files)
        {
            fileSystem.BatchExistsAsync(files);
        }

        public IList<FileProperties> BatchWrite(IDictionary<FileProperties, byte[]> files)
        {
            return fileSystem.BatchWrite(files);
        }

        public void BatchWriteAsync(WriteFileObject files)
        {
            fileSystem.BatchWriteAsync(files);
        }

        public void BatchReadAsync(ReadFileObject files)
        {
            fileSystem.BatchReadAsync(files);
        }

        public void Flush()
        {
            fileSystem.Flush();
        }

        public void RefreshConnection()
        {
            fileSystem.RefreshConnection();
        }

        /// <summary>
        /// The requests waiting for one kind of batch. One batch is out at a time; a caller whose
        /// requests went out in a batch that another caller sent finds its answers when that batch
        /// is done.
        /// </summary>
        private class Hoard<TResult>
        {
            private readonly ICallbacksManager<TResult> callbacksManager;
            private readonly System.Func<IList<FileProperties>, IDictionary<FileProperties, TResult>> runBatch;
            private readonly object pendingLock = new object();
            private readonly object batchLock = new object();
            private readonly List<FileProperties> pending = new List<FileProperties>();

            public Hoard(ICallbacksManager<TResult> callbacksManager, System.Func<IList<FileProperties>, IDictionary<FileProperties, TResult>> runBatch)
            {
                this.callbacksManager = callbacksManager;
                this.runBatch = runBatch;
            }

            public IDictionary<FileProperties, TResult> Request(IList<FileProperties> files)
            {
                IDictionary<FileProperties, TResult> answer = null;
                lock (pendingLock)
                {
                    pending.AddRange(files);
                    callbacksManager.AddWaitingOperation(files, result => answer = result);
                }
                lock (batchLock)
                {
                    if (answer == null)
                    {
                        List<FileProperties> batch;
                        lock (pendingLock)
                        {
                            batch = new List<FileProperties>(pending);
                            pending.Clear();
                        }
                        callbacksManager.OnOperationComplete(runBatch(batch));
                    }
                }
                return answer;
            }
        }
    }
}
