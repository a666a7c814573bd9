using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Notification {
    /// <summary>
    /// Static predicates that group desktop states for the tray UI; each compares exact state
    /// values, so a state carrying extra flag bits does not match.
    /// </summary>
    public class DesktopStateLore {
        /// <summary>
        /// Sync Now is offered when connected or snoozed, and also in the branch reflector anomaly
        /// states, so the user can retry a sync from them.
        /// </summary>
        public static bool IsStateRelevantForSyncNow(DesktopServiceStatus status) {
            return status.state == DesktopState.Connected ||
                   status.state == DesktopState.Snooze ||
                   status.state == DesktopState.Utp ||
                   status.state == DesktopState.Verifying ||
                   status.state == DesktopState.BranchReflectorUnreachable;
        }

        /// <summary>
        ///     Desktop states that indicate a branch reflector anomaly
        /// </summary>
        /// <param name="state">desktop state</param>
        /// <returns>Is the state anomalous</returns>
        public static bool IsBranchReflectorAnomalousState(DesktopState state) {
            return (state == DesktopState.Utp ||
                    state == DesktopState.Verifying ||
                    state == DesktopState.BranchReflectorUnreachable);
        }

        /// <summary>
        /// True when the desktop is not in loading/recovering state.
        /// </summary>
        public static bool ActualBaseImageAvailable(DesktopServiceStatus status) {
            // Needs both a known base image and a state outside the loading or recovering ones; a
            // null image alone is enough to return false.
            return status.actualBaseImage != null && ActualBaseImageAvailable(status.state);
        }

        /// <summary>
        /// Every state not listed here counts as having its base image available, so a new loading
        /// state must be added to this switch.
        /// </summary>
        private static bool ActualBaseImageAvailable(DesktopState state) {
            switch (state) {
                case DesktopState.LoadingTopBaseImage:
                case DesktopState.RecoveringBaseImage:
                case DesktopState.LoadingBaseImage:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Only these five capture phases count; a state not listed returns false even if it
        /// relates to capture.
        /// </summary>
        public static bool IsInLayerCapture(DesktopState state) {
            switch (state) {
                case DesktopState.LayerCaptureFinalizing:
                case DesktopState.LayerCaptureFinalizingWithUpload:
                case DesktopState.LayerCapturePreparing:
                case DesktopState.LayerCapturePreparingPendingSync:
                case DesktopState.LayerCaptureStopping:
                    return true;
            }

            return false;
        }
    }
}
