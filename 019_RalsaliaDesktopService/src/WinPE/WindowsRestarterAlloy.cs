/*
 * Restarts in two phases. SafeRestartNow sets a flag and enqueues a normal service shutdown,
 * unless the SkipBoot configuration value is true. ExecuteRestart later restarts WinPE only if
 * that flag was set. AskForRestart signals a shutdown event for requests that aren't
 * administrator-forced, and it and AskForForcedRestart always return true. CancelRestart does
 * nothing.
 */
using System;
using System.Diagnostics;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service.WinPE
{
    public class WindowsRestarterAlloy : IWindowsRestarter
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(WindowsRestarterAlloy));

        /// <summary>
        /// Written by SafeRestartNow and read by ExecuteRestart; volatile makes the read see the
        /// latest write across threads, and the shown code only ever sets it to true.
        /// </summary>
        private volatile bool needToFinalizeRestart;

        public void SafeRestartNow(bool forceAppsClosed)
        {
            LogBook.LogMajorInfo("Starting service shutdown");

            if (SkipBoot())
            {
                logger.Info("Skipping boot due to SkipBoot flag");
                return;
            }

            // Set before the shutdown is enqueued, so any ExecuteRestart triggered by that
            // shutdown already finds it true.
            needToFinalizeRestart = true;
            T.Self.GetDesktopService().EnqueueShutdown(ShutdownType.NormalShutdown);
        }

        public void ExecuteRestart(bool forceAppsClosed)
        {
            logger.InfoFormat("ExecuteRestart");

            // Reached when SafeRestartNow never ran or returned early because of SkipBoot; no
            // restart happens.
            if (!needToFinalizeRestart)
            {
                logger.Trace("Not finalizing restart");
                return;
            }

            // Logs a progress event with an empty message before restarting; the return code of
            // RestartWinPe is ignored.
            T.Self.GetEventLogger().LogOperationProgress(EventLogEntryType.SuccessAudit, EventCodes.MinorCode.CLIENT_PROGRESS_INITIALIZING, String.Empty);
            T.Self.GetWinPeApi().RestartWinPe();
        }

        public bool AskForRestart(RebootRequestType requestType)
        {
            SignalQaShutdownEvent(requestType);

            return true;
        }

        /// <summary>
        /// Administrator-forced requests skip the signal; a signaling failure is logged at trace
        /// level and swallowed, so AskForRestart still returns true.
        /// </summary>
        private static void SignalQaShutdownEvent(RebootRequestType requestType)
        {
            try
            {
                if (requestType != RebootRequestType.AdministratorForced)
                {
                    QaShutdownEvent.Signal();
                }
            }
            catch (Exception ex)
            {
                logger.TraceFormat("Failed signaling other shutdown event {0}", ex);
            }
        }

        public bool AskForForcedRestart()
        {
            return true;
        }

        public void CancelRestart()
        {
        }

        /// <summary>
        /// A missing or unreadable value counts as false, so the restart goes ahead.
        /// </summary>
        private static bool SkipBoot()
        {
            try
            {
                return T.Self.GetVolatileConfiguration().GetBoolValue("SkipBoot");
            }
            catch (Exception)
            {
                logger.InfoFormat("Failed to read SkipBoot value from registry");
                return false;
            }
        }
    }
}
