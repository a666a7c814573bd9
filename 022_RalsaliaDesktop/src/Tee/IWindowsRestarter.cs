/*
 * Restart control with immediate or executed restarts that take a force-close flag, prompts that
 * return a bool, and a cancel call.
 */
using Ralsalia.Common;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Tee
{
    public interface IWindowsRestarter
    {
        void SafeRestartNow(bool forceAppsClosed);
        bool AskForRestart(RebootRequestType requestType);
        bool AskForForcedRestart();
        void CancelRestart();
        void ExecuteRestart(bool forceAppsClosed);
    }
}
