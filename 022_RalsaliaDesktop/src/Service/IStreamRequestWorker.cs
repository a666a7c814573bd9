/*
 * Contract for a worker that runs a streaming loop and can finish, cancel or abort it. It also
 * exposes whether streaming is still needed and which manifest is used, and cancels pending I/O
 * either globally or for one process id.
 */
using System;
using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    public interface IStreamRequestWorker
    {
        void StartStreamLoop();
        void Abort(bool graceful);
        void FinishStreaming();
        void CancelStreaming();

        bool NeedsStreaming { get; }
        IManifest StreamingManifest { get; }
        void OnStreamingItemComplete(string path);

        void CancelPendingIo();
        void CancelPendingIoForProcess(UInt32 requestorPid);
        DesktopStreamingStatus PendingRequests { get; }
    }
}
