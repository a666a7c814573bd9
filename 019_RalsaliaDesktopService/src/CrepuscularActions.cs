/*
 * Runs the service's shutdown work for the current commit operation, chosen by the operation kind
 * and how the machine is shutting down. The static OnShutdown builds a fresh instance and calls
 * GoShutdown. When any operation is set, GoShutdown first saves the registry hives and, if
 * configured, takes a persistent VSS snapshot; a failure in either is only logged. A restore
 * operation then cleans Windows updates and stops there. Otherwise, registry changes are scrubbed
 * on a normal shutdown during a restore-user-data or download-image operation, and during a
 * download image the pending boot is cancelled when a component reboot is pending.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class CrepuscularActions
    {
        /// <summary>
        /// operation may be null when no commit operation is set; then only the debug line is
        /// logged, since every check below needs a value.
        /// </summary>
        public static void OnShutdown(CommitOperation? operation, ShutdownType shutdownType)
        {
            new CrepuscularActions().GoShutdown(operation, shutdownType);
        }

        public CrepuscularActions()
        {
        }

        private void GoShutdown(CommitOperation? operation, ShutdownType shutdownType)
        {
            logger.DebugFormat("OnShutdown: operation={0} shutdownType={1}", operation, shutdownType);
            if (operation.HasValue)
            {
                // Both helpers catch and log their exceptions, so a failed hive save or snapshot
                // never stops the steps that follow.
                SafeLogHivesOnShutdown();
                SafeTakePersistentVssIfOn();
            }

            if (IsRestoreOperation(operation))
            {
                T.Self.CleanWindowsUpdates();
                // Returning here means a restore never reaches registry scrubbing or the
                // pending-boot cancellation.
                return;
            }

            if (ShouldScrubRegistryChangesOnShutdown(operation, shutdownType))
            {
                T.Self.ScrubRegistryChanges();
            }

            if (IsDownloadImageOperation(operation))
            {
                CancelPivotIfShutdownChangesPending();
            }
        }

        /// <summary>
        /// True only for a NormalShutdown together with RestoreUserData or DownloadImage; for
        /// example, RestoreUserData with any other shutdown type gives false.
        /// </summary>
        private bool ShouldScrubRegistryChangesOnShutdown(CommitOperation? operation, ShutdownType shutdownType)
        {
            if (shutdownType != ShutdownType.NormalShutdown)
            {
                return false;
            }

            return IsRestoreUserDataOperation(operation) || IsDownloadImageOperation(operation);
        }

        private void SafeTakePersistentVssIfOn()
        {
            // The snapshot is skipped entirely when the takePersistentVssOnShutdown configuration
            // flag is false.
            if (!T.Self.GetConfiguration().GetConfigBool("takePersistentVssOnShutdown")) return;

            try
            {
                T.Self.TakePreShutdownPersistentVssSnapshot();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to take persistent vss snapshot: {0}", e.Message);
            }
        }

        private void SafeLogHivesOnShutdown()
        {
            try
            {
                T.Self.LogHivesOnShutdown();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to save hives on shutdown: {0}", e.Message);
            }
        }

        private void CancelPivotIfShutdownChangesPending()
        {
            // The pending boot is cancelled only when the Windows Update interviewer reports a
            // pending component reboot; otherwise it is left in place.
            if (!PendingShutdownChanges())
            {
                return;
            }

            Uncommit();
        }

        private bool PendingShutdownChanges()
        {
            return T.Self.GetWindowsUpdateInterviewer().IsPendingComponentReboot();
        }

        private static void Uncommit()
        {
            LogBook.LogMajorInfo("Shutdown updates are planned - aborting Mirage boot activity.");
            T.Self.GetSteadyState().CancelPendingBoot();
        }

        private bool IsRestoreUserDataOperation(CommitOperation? operation)
        {
            return operation.HasValue && (operation.Value == CommitOperation.RestoreUserData);
        }

        private static bool IsRestoreOperation(CommitOperation? operation)
        {
            return (operation.HasValue && operation.Value == CommitOperation.Restore) ||
                   (operation.HasValue && operation.Value == CommitOperation.Restore);
        }

        private static bool IsDownloadImageOperation(CommitOperation? operation)
        {
            return operation.HasValue && (operation.Value == CommitOperation.DownloadImage);
        }

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CrepuscularActions));
    }
}
