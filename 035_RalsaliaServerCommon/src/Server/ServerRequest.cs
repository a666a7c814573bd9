using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.DataTransfer;

namespace Ralsalia.Server.Common.Server
{
    /// <summary>
    /// The state a server connection keeps for one request of a client while it runs: its data
    /// handler, and how it ends when it is cleaned up or cut short.
    /// </summary>
    public abstract class ServerRequest
    {
        /// <summary>
        /// The status a request ended by the given source reports to its client.
        /// </summary>
        public static ServerError ToServerError(TerminationSource terminationSource)
        {
            switch (terminationSource)
            {
                case TerminationSource.Network:
                    return ServerError.NetworkError;
                case TerminationSource.Suspend:
                    return new ServerError(ServerError.Code.Suspended);
                default:
                    return ServerError.CancelledByUser;
            }
        }

        public abstract IDataHandler DataHandler { get; set; }

        public abstract long RequestId { get; }

        /// <summary>
        /// Releases the request; the callback runs once, when that is done.
        /// </summary>
        public abstract void Cleanup(bool forceSync, AbortCompletedCallback callback);

        /// <summary>
        /// Ends the request before it completed; the callback runs once, when that is done.
        /// </summary>
        public abstract void Terminate(TerminationSource terminationSource, AbortCompletedCallback callback);

        /// <summary>
        /// Whether a new upload of the same client ends this request.
        /// </summary>
        public abstract bool IsTerminateOnUpload();

        /// <summary>
        /// Whether cancelling the client's downloads ends this request.
        /// </summary>
        public abstract bool IsTerminateOnCancelDownload();

        /// <summary>
        /// Whether this request caches the given base image.
        /// </summary>
        public abstract bool IsBiCachingRequest(ImageIdentifier biIdentifier);
    }
}
