using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Tracing;
using Ralsalia.Common.UploadEngine;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Manifest;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Common.WindowsEvents;
using EventLogger = Ralsalia.Desktop.Common.WindowsEvents.EventLogger;
using Ralsalia.Desktop.Common.Crypto;
using SpecialPath = Ralsalia.Common.AlloyedRegistryUtils.SpecialPath;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Desktop.Shims;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Upload entry points; OnUploadCompleted reports the server error code together with the
    /// resulting image version.
    /// </summary>
    public interface IUploadOperation
    {
        void StartUpload();
        void StartDayZeroUpload();
        void StartOldServerCvdUpload();
        void OnUploadCompleted(ServerError errorCode, ImageVersion imageVersion);
        void ResumeUpload();
    }
}
