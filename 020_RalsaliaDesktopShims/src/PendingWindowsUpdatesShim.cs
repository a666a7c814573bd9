/*
 * Blocks captures and commits while the system still has reboot work outstanding, by throwing
 * ShimActionRequiredException with OPERATION_BLOCKED_ACTION_REQUIRED plus a minor code and a
 * reboot request type that name the cause. A commit is checked only when it is a DownloadImage,
 * and only for a pending component reboot. An upload is checked only on a reference machine with a
 * capture in progress, first for pending registry renames and then for a component reboot.
 */
using Ralsalia.Common.Logger;
using static Ralsalia.Desktop.Common.EventCodes;
using Ralsalia.Desktop.Notification;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class PendingWindowsUpdatesShim : IOnStartUpload, IOnPreCommit
    {
        /// <summary>
        /// The interviewer is fetched once, when the instance is built, and both checks query it.
        /// </summary>
        private IWindowsUpdateInterviewer windowsUpdateInterviewer = T.Self.GetWindowsUpdateInterviewer();
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PendingWindowsUpdatesShim));

        public void OnPreCommit(CommitParameters commitParameters)
        {
            // Only DownloadImage is blocked by a pending component reboot at commit; other operations
            // go ahead.
            if (commitParameters.Operation != CommitOperation.DownloadImage)
            {
                return;
            }

            ValidateWindowsUpdatePendingBoot();
        }

        private void ValidateWindowsUpdatePendingBoot()
        {
            if (!windowsUpdateInterviewer.IsPendingComponentReboot())
            {
                return;
            }

            logger.Info("Windows Updates are pending boot. Blocking operation");
            throw new ShimActionRequiredException(MajorCode.OPERATION_BLOCKED_ACTION_REQUIRED, MinorCode.OPERATION_BLOCKED_WU_REBOOT_REQUIRED,
                RebootRequestType.WindowsUpdate);
        }

        public void OnStartUpload(bool isReferenceMachine, bool captureInProgress)
        {
            if (!isReferenceMachine)
            {
                return;
            }

            if (!captureInProgress)
            {
                return;
            }

            // Renames are checked first, so when both conditions hold the exception asks for a
            // full system boot rather than a Windows Update reboot.
            ValidatePendingRenames();
            ValidateWindowsUpdatePendingBoot();
        }

        private void ValidatePendingRenames()
        {
            if (!windowsUpdateInterviewer.HavePendingRegistryRenames())
            {
                return;
            }

            logger.Info("Found pending renames. Blocking operation");
            throw new ShimActionRequiredException(MajorCode.OPERATION_BLOCKED_ACTION_REQUIRED, MinorCode.OPERATION_BLOCKED_PENDING_RENAMES_REBOOT_REQUIRED,
                RebootRequestType.NeedSystemBoot);
        }
    }
}
