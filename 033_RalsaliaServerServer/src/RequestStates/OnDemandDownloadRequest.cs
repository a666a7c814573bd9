using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Server.Download;

namespace Ralsalia.Server.Server.RequestStates
{
    /// <summary>
    /// A client's stream of files it demands while it works on its CVD: open until the client
    /// ends it, or until the client's downloads are cancelled.
    /// </summary>
    public class OnDemandDownloadRequest : ServerRequest
    {
        private readonly long requestId;
        private readonly OnDemandFileSupplier supplier;

        public OnDemandDownloadRequest(long requestId, OnDemandFileSupplier supplier)
        {
            this.requestId = requestId;
            this.supplier = supplier;
        }

        public IOnDemandSupplier Demander
        {
            get { return supplier; }
        }

        public override IDataHandler DataHandler { get; set; }

        public override long RequestId
        {
            get { return requestId; }
        }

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

        /// <summary>
        /// The supplier ends with the termination's status, which ends the transfer.
        /// </summary>
        public override void Terminate(TerminationSource terminationSource, AbortCompletedCallback callback)
        {
            supplier.OnComplete(ToServerError(terminationSource));
            Cleanup(false, callback);
        }

        public override bool IsTerminateOnUpload()
        {
            return false;
        }

        public override bool IsTerminateOnCancelDownload()
        {
            return true;
        }

        public override bool IsBiCachingRequest(ImageIdentifier biIdentifier)
        {
            return false;
        }
    }
}
