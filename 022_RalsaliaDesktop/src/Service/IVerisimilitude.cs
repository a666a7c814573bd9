/*
 * Contract with a reset, a hook for when a download starts, and two bool checks on whether to
 * verify a download before or during a pending boot.
 */
using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Manifest;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    public interface IVerisimilitude
    {
        void Reset();

        void OnStartDownload();
        bool ShouldVerifyDownloadBeforePendingBoot();
        bool ShouldVerifyDownloadDuringPendingBoot();
    }
}
