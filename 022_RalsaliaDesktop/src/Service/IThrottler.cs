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
    /// I/O throttling control; Disable stops throttling until NotifyTransferEndedAndEnable turns it
    /// back on.
    /// </summary>
    public interface IThrottler
    {
        void ThrottleIo();
        void Disable();
        void NotifyTransferEndedAndEnable();
        void NotifyUploadingState();
    }
}
