/*
 * Disposable channel through which StreamRequest objects are fetched and then handed back as
 * completed or failed, with calls to switch a driver between streaming and non-streaming modes.
 */
using System;
using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    public interface IStreamRequestPipe : IDisposable
    {
        void Connect();
        StreamRequest GetStreamRequest();
        void CompleteStreamRequest(StreamRequest request);
        void FailStreamRequest(StreamRequest request);
        
        void SwitchDriverToStreamingMode();
        void SwitchDriverToNonStreamingMode();
    }    
}
