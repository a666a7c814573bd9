/*
 * A minimal server request that wraps one data handler under a fixed request id. Cleanup and
 * termination are both delegated to that handler.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Server.Common.Server;

namespace Ralsalia.Server.Server.RequestStates
{
    public class SingleObjectRequest : ServerRequest
    {
        private readonly long requestId;
        private IDataHandler dataHandler;

        public SingleObjectRequest(IDataHandler dataHandler, long requestId)
        {
            this.requestId = requestId;
            this.dataHandler = dataHandler;
        }

        public override IDataHandler DataHandler { get { return dataHandler; } set { dataHandler = value; } }

        public override long RequestId { get { return requestId; } }

        /// <summary>
        /// With no handler, the callback runs immediately so the caller still gets its completion
        /// signal; otherwise the handler receives both forceSync and the callback.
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

        public override void Terminate(TerminationSource terminationSource, AbortCompletedCallback callback)
        {
            // Ignores the termination source and always performs a non-forced cleanup.
            Cleanup(false, callback);
        }

        public override bool IsTerminateOnUpload()
        {
            return false;
        }

        public override bool IsBiCachingRequest(ImageIdentifier biIdentifier)
        {
            return false;
        }

        /// <summary>
        /// Always stopped by a download cancel, never by an upload, and never treated as base-image
        /// caching.
        /// </summary>
        public override bool IsTerminateOnCancelDownload()
        {

            return true;
        }
    }
}
