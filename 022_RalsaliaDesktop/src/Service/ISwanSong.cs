/*
 * Restart controller contract with a normal restart typed by RebootRequestType, a forced restart,
 * and calls to abort and to cancel a restart; none return a result.
 */
using System.ServiceProcess;
using System.ServiceModel;
using System.Management;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Service
{
    public interface ISwanSong
    {
        void NormalRestart(RebootRequestType requestType);
        void ForcedRestart();
        void Abort();
        void CancelRestart();
    }
}
