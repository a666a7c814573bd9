using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Net;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.DataTransfer.TransferStreams;

namespace Ralsalia.Server.Server.Download
{
    /// <summary>
    /// Sends the files a client demands while it works on its CVD, in the order demanded. The
    /// transfer stays open while no demanded file is left, and ends only when the supplier is
    /// completed. Each run of demanded files is sent by a MultiFileSupplier; when one runs dry, the
    /// next demand starts a new one.
    /// </summary>
    public class OnDemandFileSupplier : IStreamSupplier, IStreamManager, IOnDemandSupplier
    {
        private readonly object padlock = new object();
        private readonly INetEnvironment netEnvironment;
        private readonly IFileOpenerIndex fileOpeners;
        private readonly IDedupIndex dedupIndex;
        private readonly IOptimizationOptions optimizationOptions;
        private readonly Action<ServerError> completionCallback;

        private MultiFileSupplier current;
        private DemandQueue currentQueue;
        private MultiFileSupplier active;
        private Action<ITransferStream> waiting;
        private bool completed;

        public OnDemandFileSupplier(INetEnvironment netEnvironment, IFileOpenerIndex fileOpeners, IDedupIndex dedupIndex,
            IOptimizationOptions optimizationOptions, Action<ServerError> completionCallback)
        {
            this.netEnvironment = netEnvironment;
            this.fileOpeners = fileOpeners;
            this.dedupIndex = dedupIndex;
            this.optimizationOptions = optimizationOptions;
            this.completionCallback = completionCallback;
            Status = ServerError.Success;
        }

        public ServerError Status { get; private set; }

        public bool WasCompleted
        {
            get { lock (padlock) { return completed; } }
        }

        public void DemandFile(string path, Signature dataSignature, long size, int source)
        {
            Action<ITransferStream> resume;
            lock (padlock)
            {
                if (completed)
                {
                    return;
                }
                if (current == null)
                {
                    StartSupplier(new List<SuppliedStreamInfo>());
                }
                currentQueue.Enqueue(new SuppliedStreamInfo(path, dataSignature, size, true, false, source));
                resume = waiting;
                waiting = null;
            }
            if (resume != null)
            {
                GetCurrentStream(resume);
            }
        }

        public void GetCurrentStream(Action<ITransferStream> callback)
        {
            MultiFileSupplier supplier;
            lock (padlock)
            {
                if (!completed && current == null)
                {
                    waiting = callback;
                    return;
                }
                supplier = completed ? null : current;
            }
            if (supplier == null)
            {
                callback(null);
                return;
            }
            supplier.GetCurrentStream(stream =>
            {
                if (stream != null)
                {
                    lock (padlock)
                    {
                        active = supplier;
                    }
                    callback(stream);
                    return;
                }
                bool retry;
                lock (padlock)
                {
                    // The supplier ran dry; what was demanded meanwhile goes on in a new one.
                    retry = !completed && ReferenceEquals(supplier, current) && RestartWithLeftovers();
                    if (!retry && !completed)
                    {
                        waiting = callback;
                    }
                }
                if (retry || completed)
                {
                    GetCurrentStream(callback);
                }
            });
        }

        public void UpdateStreamProgress(ITransferStream transferStream, long bytesSent, bool isLast)
        {
            Active().UpdateStreamProgress(transferStream, bytesSent, isLast);
        }

        public void OnComplete(ServerError status)
        {
            MultiFileSupplier supplier;
            Action<ITransferStream> parked;
            lock (padlock)
            {
                if (completed)
                {
                    return;
                }
                completed = true;
                Status = status;
                supplier = active ?? current;
                parked = waiting;
                waiting = null;
            }
            if (supplier != null)
            {
                supplier.OnComplete(status);
            }
            if (parked != null)
            {
                // The transfer that waits for a demand ends now, with this status.
                parked(null);
            }
            try
            {
                completionCallback(status);
            }
            catch (Exception exception)
            {
                if (ExceptionUtils.IsExceptionFatal(exception))
                {
                    throw;
                }
            }
        }

        void IStreamManager.OnComplete(ServerError status)
        {
            // As for the multi-file supplier, only a failure ends the transfer from this side.
            if (!status.IsSuccess)
            {
                OnComplete(status);
            }
        }

        public ServerError CreateStream(int streamId, TransferStreamInfo streamInfo, IXmitTarget responseCallback)
        {
            return Active().CreateStream(streamId, streamInfo, responseCallback);
        }

        public ITransferStream GetStream(int streamId)
        {
            return Active().GetStream(streamId);
        }

        public void UpdateStreamProgress(int streamId, long bytesWritten, bool isLast)
        {
            Active().UpdateStreamProgress(streamId, bytesWritten, isLast);
        }

        public void UpdateStreamProgress(int streamId, long bytesWritten, bool isLast,
            Action<IoStatus, Action<IoStatus>, Action<ServerError>> closeCompletionCallback)
        {
            Active().UpdateStreamProgress(streamId, bytesWritten, isLast, closeCompletionCallback);
        }

        public void CloseStream(int streamId)
        {
            Active().CloseStream(streamId);
        }

        public void CleanUp()
        {
            MultiFileSupplier supplier;
            lock (padlock)
            {
                supplier = active ?? current;
            }
            if (supplier != null)
            {
                supplier.CleanUp();
            }
        }

        public IList<string> RemoveSignatureMismatchList(Signature signature, SignatureMismatchType signatureMismatchType)
        {
            throw new NotSupportedException();
        }

        public void Flush()
        {
        }

        private MultiFileSupplier Active()
        {
            lock (padlock)
            {
                if (active == null)
                {
                    throw new InvalidOperationException("No demanded file was sent yet");
                }
                return active;
            }
        }

        private bool RestartWithLeftovers()
        {
            List<SuppliedStreamInfo> leftovers = currentQueue.TakeAll();
            current = null;
            currentQueue = null;
            if (leftovers.Count == 0)
            {
                return false;
            }
            StartSupplier(leftovers);
            return true;
        }

        private void StartSupplier(IEnumerable<SuppliedStreamInfo> files)
        {
            currentQueue = new DemandQueue(files);
            current = new MultiFileSupplier(currentQueue, fileOpeners, dedupIndex, null, status => { },
                (info, bytesSent, isLast) => { }, netEnvironment, optimizationOptions, true);
        }

        /// <summary>
        /// The demanded files not sent yet, in the order demanded.
        /// </summary>
        private sealed class DemandQueue : ISupplierQueue
        {
            private readonly LinkedList<SuppliedStreamInfo> files;

            public DemandQueue(IEnumerable<SuppliedStreamInfo> files)
            {
                this.files = new LinkedList<SuppliedStreamInfo>(files);
            }

            public SuppliedStreamInfo Peek()
            {
                lock (files)
                {
                    return files.Count == 0 ? null : files.First.Value;
                }
            }

            public void Dequeue()
            {
                lock (files)
                {
                    files.RemoveFirst();
                }
            }

            public void Shuffle()
            {
            }

            public void Enqueue(SuppliedStreamInfo file)
            {
                lock (files)
                {
                    files.AddLast(file);
                }
            }

            public List<SuppliedStreamInfo> TakeAll()
            {
                lock (files)
                {
                    var all = new List<SuppliedStreamInfo>(files);
                    files.Clear();
                    return all;
                }
            }

            public void Dispose()
            {
            }
        }
    }
}
