/*
 * Ties an open manifest file stream to a pending request and, on completion, drops that request
 * from the shared pending-requests dictionary before reporting the status.
 */
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Net.Handlers;
using System;
using System.Collections.Generic;

namespace Ralsalia.Agent.Handlers
{
    public class PendingRequestManifestFileHandler
    {
        private readonly long requestId;
        private readonly Action<ServerError> callback;
        private readonly IFileStream manifestStream;
        private readonly IDictionary<long, IResponseHandler> pendingRequests;

        public PendingRequestManifestFileHandler(IFileStream fileStream, Action<ServerError> callback, long requestId,
            IDictionary<long, IResponseHandler> pendingRequests)
        {
            this.callback = callback;
            this.requestId = requestId;
            this.pendingRequests = pendingRequests;
            manifestStream = fileStream;
        }

        public IFileStream ManifestStream
        {
            get { return manifestStream; }
        }

        public void OnComplete(ServerError status)
        {
            // Removing the entry first means the callback already sees the request as finished. A
            // missing key simply makes Remove return false.
            pendingRequests.Remove(requestId);
            callback(status);
        }
    }
}
