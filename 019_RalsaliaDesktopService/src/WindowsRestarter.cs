/*
 * Restarts Windows and asks the user about restarts through the notifier. SafeRestartNow clears
 * the boot block, honours a SkipBoot flag from volatile configuration, and then issues the
 * shutdown call. AskForRestart and AskForForcedRestart announce the reboot and turn the answer, a
 * quit event or any other error into a yes or a no. Failures in clearing the boot block, reading
 * the flag, cancelling or making the shutdown call are logged and swallowed rather than thrown.
 */
namespace Ralsalia.Desktop.Service
{
    using System;
    using System.Diagnostics;

    using Ralsalia.Common.Logger;
    using Ralsalia.Desktop.Common;
    using Ralsalia.Desktop.Notification;
    using Ralsalia.Desktop.Tee;

    public class WindowsRestarter : IWindowsRestarter
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(WindowsRestarter));
        private static readonly IEventLogger eventLogger = T.Self.GetEventLogger();

        public void SafeRestartNow(bool forceAppsClosed)
        {
            // The boot block is cleared even when SkipBoot then stops the restart, and a failure
            // to clear it does not stop the restart.
            SafeClearBootBlock();

            if (SkipBoot())
            {
                logger.Info("Skipping boot due to SkipBoot flag");
                return;
            }

            ExecuteRestart(forceAppsClosed);
        }

        public bool AskForRestart(RebootRequestType requestType)
        {
            AutoRebootMode autoRebootMode = ReadRebootMode();

            logger.DebugFormat("AskForRestart ({0} {1})", requestType, autoRebootMode);
            eventLogger.LogOperationProgress(
                EventLogEntryType.SuccessAudit,
                EventCodes.MinorCode.CLIENT_PROGRESS_RESTARTING_MACHINE,
                string.Empty);

            try
            {
                // The QA shutdown event is signalled for every request type except WindowsUpdate,
                // before the announcement is made.
                if (requestType != RebootRequestType.WindowsUpdate)
                {
                    QaShutdownEvent.Signal();
                }

                return UnsafeAnnounceReboot(requestType, autoRebootMode);
            }
            catch (QuitEventException)
            {
                logger.Debug("Caught QuitEvent while announcing reboot, skipping reboot");
                return false;
            }
            catch (Exception exception)
            {
                logger.InfoFormat("Caught Exception while announcing reboot: {0}", exception.Message);
                // On an unexpected error the restart still goes ahead unless the configured mode
                // is Disabled, while a quit event always means no restart.
                return autoRebootMode != AutoRebootMode.Disabled;
            }
        }

        public bool AskForForcedRestart()
        {
            logger.Debug("AskForForcedRestart");
            try
            {
                var canceled = false;
                // This always waits for an answer. If announcing fails with anything but a quit
                // event, the forced restart proceeds.
                T.Self.GetSafeNotifier().UnsafeAnnounceReboot(RebootRequestType.AdministratorForced, true, out canceled);
                return !canceled;
            }
            catch (QuitEventException)
            {
                logger.Info("Caught QuitEvent while announcing forced reboot, skipping reboot");
                return false;
            }
            catch (Exception exception)
            {
                logger.InfoFormat("Caught Exception while announcing forced reboot: {0}", exception.Message);
                return true;
            }
        }

        public void ExecuteRestart(bool forceAppsClosed)
        {
            LogBook.LogMajorInfo("Asking Windows to restart");
            eventLogger.LogOperationProgress(
                EventLogEntryType.SuccessAudit,
                EventCodes.MinorCode.CLIENT_PROGRESS_RESTARTING_MACHINE,
                string.Empty);
            // In Win32 argument order these are the local machine, no message, a zero timeout, the
            // force flag, reboot after shutdown, and the reason code. A false result is only
            // logged.
            bool success = T.Self.GetWin32Api().InitiateSystemShutdownEx(
                null,
                null,
                0u,
                forceAppsClosed,
                true,
                Win32Defs.REASON_FLAGS.ENGINEERING_REBOOT_FLAG);
            if (!success)
            {
                logger.WarnFormat(
                    "InitiateSystemShutdownEx failed, error: '{0}', ignoring.",
                    System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }
        }

        public void CancelRestart()
        {
            try
            {
                logger.DebugFormat("CancelRestart Asking to cancel reboot announcement");
                T.Self.GetSafeNotifier().CancelRebootAnnouncement();
            }
            catch (Exception exception)
            {
                logger.WarnFormat("CancelRestart failed: {0}", exception.Message);
            }
        }

        private static AutoRebootMode ReadRebootMode()
        {
            int autoRebootValue = T.Self.GetConfiguration().GetConfigInt("autoRebootMode");
            return (AutoRebootMode) autoRebootValue;
        }

        private static bool UnsafeAnnounceReboot(RebootRequestType requestType, AutoRebootMode autoRebootMode)
        {
            // The user's answer is awaited only in OnLogoff mode. The result is true unless the
            // announcement reports a cancel.
            bool waitForAnswer = (autoRebootMode == AutoRebootMode.OnLogoff);
            bool canceled;
            T.Self.GetSafeNotifier().UnsafeAnnounceReboot(requestType, waitForAnswer, out canceled);
            return !canceled;
        }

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

        private static void SafeClearBootBlock()
        {
            try
            {
                T.Self.ClearBootBlock();
            }
            catch (Exception exception)
            {
                logger.InfoFormat("Failed to clear boot block ({0})", exception.Message);
            }
        }
    }
}
