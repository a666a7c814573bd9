/*
 * Server-side state for one client connection: its callback channel, connection details, device
 * id, accessor and configuration source. Request state is stored and cleared by request id.
 * Separate nullable ids hold one upload, one download and one Flr request. Termination and
 * cancellation calls each take an AbortCompletedCallback.
 */
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer;

namespace Ralsalia.Server.Common.Server
{
    public interface IServerConnector
    {
        IRemoteAgentChannel Callback { get; }

        IConnectionInformation Connection { get; set; }
        /// <summary>
        /// Settable, unlike Callback, so the device id can be bound after the connector exists.
        /// </summary>
        ContainerId DeviceId { get; set; }
        ICvdAccessor CvdAccesses { get; set; }
        IConfigEnvironmentSupplier ConfigEnvironmentSupplier { get; }

        void ReloadConfig(IConfigEnvironmentProvider newProvider);

        void SetRequestState(long requestId, ServerRequest state);
        ServerRequest GetRequestState(long requestId);
        void ClearRequestState(long requestId, AbortCompletedCallback callback);


        void TerminateConcurrentRequests(long requestId, AbortCompletedCallback callback);
        /// <summary>
        /// A null value means no upload request is recorded.
        /// </summary>
        long? UploadRequestId { get; set; }
        long? DownloadRequestId { get; set; }
        bool CancelNextDownload { get; set; }
        long? FlrRequestId { get; set; }

        /// <summary>
        /// Attributes are stored as object values under string keys, so readers of GetAttribute
        /// must cast the result.
        /// </summary>
        void SetAttribute(string key, object value);
        object GetAttribute(string key);

        void DisconnectClient(TerminationSource terminationSource, AbortCompletedCallback callback);

        IStoppableQueueStatus ShouldStop { get; }

        /// <summary>
        /// Exposed so handlers can ask the connector to take the next incoming call.
        /// </summary>
        void ReceiveNextCall();
        void TerminateUploadRequests(AbortCompletedCallback callback);
        void CancelDownloadRequests(AbortCompletedCallback callback);
        void CancelBiCachingRequests(ImageIdentifier biIdentifier, AbortCompletedCallback callback);
    }
}
