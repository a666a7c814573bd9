/*
 * Holds a request's id, manifest, file opener and follow-on handler until the server answers, then
 * branches on the status. On success it passes those stored values unchanged to the supplied next
 * method. On failure it reports the status to the error callback instead, and nothing else is
 * done.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.Handlers;

namespace Ralsalia.Agent.Handlers
{
    public class PrepareDataTransferHandler : IResponseHandler
    {
        private readonly long requestId;
        private readonly IResponseHandler nextHandler;
        private readonly Action<long, IManifest, IFileOpener, IResponseHandler> nextMethod;
        private readonly Action<ServerError, ImageVersion> errorCallback;
        private readonly IFileOpener fs;
        private readonly IManifest manifest;

        public PrepareDataTransferHandler(long requestId, IManifest manifest, IResponseHandler nextHandler, Action<long, IManifest, IFileOpener, IResponseHandler> nextMethod, IFileOpener fs, Action<ServerError, ImageVersion> errorCallback)
        {
            this.nextMethod = nextMethod;
            this.errorCallback = errorCallback;

            this.requestId = requestId;
            this.manifest = manifest;
            this.nextHandler = nextHandler;
            this.fs = fs;
        }

        public IManifest Manifest
        {
            get { return manifest; }
        }

        public void OnComplete(ServerError status)
        {
            if (status.IsSuccess)
            {
                // The request id and handler captured at construction are forwarded as they are,
                // so the next step continues the same request.
                nextMethod(requestId, manifest, fs, nextHandler);
            }
            else
            {
                // The image version is null on every failure.
                errorCallback(status, null);
            }
        }
    }
}
