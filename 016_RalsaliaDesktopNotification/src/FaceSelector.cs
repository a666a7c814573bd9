/*
 * Turns a DesktopServiceStatus into the tray tooltip text and the name of the tray icon resource.
 * A non-empty ignitionStepDescriptionResourceKey marks ignition in progress, which replaces the
 * normal state text and, after a few higher-priority checks, the icon. State values are handled as
 * flags, so the paused, initializing and password-pending bits are tested with masks before the
 * base state is matched.
 */
using Ralsalia.Common;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;


namespace Ralsalia.Desktop.Notification {
    /// <summary>
    /// A class used to select the proper notification icon, tooltip and menu for
    /// different desktop states.
    /// </summary>
    public class FaceSelector {
        /// <summary>
        /// Return shell notify tooltip for given desktop state
        /// </summary>
        /// <param name="status">Desktop status</param>
        /// <returns>tip for the specifed state</returns>
        public static string GetCurrentActionString(DesktopServiceStatus status) {
            if (InIgnition(status)) {
                // Example: step index 2 with 5 total steps is formatted into the
                // completing-system-update text; here the description resource key is only used to
                // detect ignition.
                return string.Format(NotifyResources.CompletingSystemUpdateFormat, status.currentIgnitionStepIndex, status.totalIgnitionSteps);
            }

            string stateString = DesktopStateString.GetDesktopStateString(status.state, status.verifyingDownload);
            // Progress is left out for states that don't report it and for any state that has the
            // PausedSubstate bit set, so a paused state shows only its text.
            if (!DesktopStateString.IsStateWithProgress(status.state) || (status.state & DesktopState.PausedSubstate) != 0) {
                // Don't show progress
                return stateString;
            }
            string progressString = DesktopStateString.GetProgressString(status.progress, status.supplementState);
            return string.Format(NotifyResources.DesktopStateWithProgressFormat, stateString, progressString);            
        }


        private static bool InIgnition(DesktopServiceStatus status) {
            return !string.IsNullOrEmpty(status.ignitionStepDescriptionResourceKey);
        }

        /// <summary>
        /// Return shell notify icon for given desktop state
        /// </summary>
        public static string SelectIconForStatus(DesktopServiceStatus status) {
            // The order of these checks sets priority: malfunction and post-recording
            // initialization come before pending password, which comes before ignition,
            // disconnection and the initializing flag.
            if (status.state == DesktopState.Malfunction) {
                return "MalfunctionIcon";
            }

            if (status.state == DesktopState.PostLayerRecording_Initializing) {
                return "RecordingIcon";
            }

            if ((status.state & DesktopState.PasswordPending) != 0) {
                // Pending password sends: initializing ignoes this bit
                return "PendingIcon";
            }

            if (InIgnition(status)) {
                return "IgnitionIcon";
            }

            // A disconnected status shows this icon even when its state would map to a different
            // icon further down.
            if (!status.connected) {
                return "DisconnectedIcon";
            }
            if ((status.state & DesktopState.Initializing) != 0) {
                return "InitializingIcon";
            }

            // Clearing the paused bit gives a paused state the same icon as its unpaused form; for
            // example DownloadImage combined with PausedSubstate still yields PendingIcon.
            DesktopState state = status.state & ~DesktopState.PausedSubstate;
            switch (state) {
                case DesktopState.Provisioning:
                case DesktopState.Migration:
                case DesktopState.DownloadImage:
                case DesktopState.ProvisioningBiClonePending:
                    return "PendingIcon";
                case DesktopState.PostLayerRecording:
                case DesktopState.UploadChanges:
                    return "UploadIcon";
                case DesktopState.Repairing:
                case DesktopState.Restore:
                case DesktopState.RestoreUserData:
                case DesktopState.WriteFilter:
                    return "RestoreIcon";
                case DesktopState.Rebase:
                case DesktopState.LiveAppDelivery:
                case DesktopState.PendingUpgrade:
                case DesktopState.SetDriverLibrary:
                    return "UpdateIcon";
                case DesktopState.Suspended:
                    return "SuspendedIcon";
                case DesktopState.Snoozed:
                    return "SnoozedIcon";
                case DesktopState.Malfunction:
                case DesktopState.Idle:
                case DesktopState.Scanning:
                case DesktopState.RecordingLayer:
                // Any value not listed, including combinations with other flag bits, falls back to
                // the connected icon.
                default:
                    return "ConnectedIcon";
            }
        }
    }
}
