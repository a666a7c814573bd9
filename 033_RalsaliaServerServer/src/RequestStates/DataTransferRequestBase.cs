using Ralsalia.Net.DataTransfer;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Server;

namespace Ralsalia.Server.Server.RequestStates
{
    /// <summary>
    /// A request that moves files between the server and a client: its data handler, the
    /// sub-transaction recorded for it, and the file and byte counts of the transfer (totals, what
    /// is left after dedup, and for downloads the batch progress).
    /// </summary>
    public abstract class DataTransferRequestBase : ServerRequest
    {
        protected readonly IServerEnvironment env;
        private readonly long requestId;

        protected DataTransferRequestBase(IServerEnvironment env, long requestId)
        {
            this.env = env;
            this.requestId = requestId;
        }

        public IServerEnvironment Env
        {
            get { return env; }
        }

        public override IDataHandler DataHandler { get; set; }

        public override long RequestId
        {
            get { return requestId; }
        }

        public SubTransaction TransactionInfo { get; set; }

        public long TotalFiles { get; set; }

        public long TotalBytes { get; set; }

        public long PostDedupFiles { get; set; }

        public long PostDedupBytes { get; set; }

        public long TotalBatchFiles { get; set; }

        public long BatchFilesEnd { get; set; }

        public long TotalBatchBytes { get; set; }

        public long BatchBytesEnd { get; set; }

        /// <summary>
        /// Releases the data handler; with none, the callback runs at once.
        /// </summary>
        public override void Cleanup(bool forceSync, AbortCompletedCallback callback)
        {
            if (DataHandler != null)
            {
                DataHandler.CleanUp(forceSync, callback);
            }
            else
            {
                callback();
            }
        }
    }
}
