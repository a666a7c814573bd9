/*
 * Contract for throttling I/O, with one call that applies throttling, one that disables it, and
 * two notifications about a transfer ending and about the uploading state.
 */
using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Manifest;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Desktop.Shims;

namespace Ralsalia.Desktop.Service
{
    public interface IThrottler
    {
        void ThrottleIo();
        void Disable();
        void NotifyTransferEndedAndEnable();
        void NotifyUploadingState();
    }
}
