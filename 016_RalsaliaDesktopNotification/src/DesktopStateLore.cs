/*
 * Static predicates that sort a DesktopState or DesktopServiceStatus into groups: states relevant
 * for an immediate sync, branch reflector anomalies, whether the actual base image can be used,
 * and whether layer capture is under way. Each method compares against a fixed list of enum values
 * and shares no state, so they can be called in any order.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Notification {
    public class DesktopStateLore {
        public static bool IsStateRelevantForSyncNow(DesktopServiceStatus status) {
            // These are exact equality checks, so a state carrying extra flag bits, such as a
            // paused substate, does not count. The three branch reflector anomaly states are a
            // subset of this list, joined by Idle and Snoozed.
            return status.state == DesktopState.Idle ||
                   status.state == DesktopState.Snoozed ||
                   status.state == DesktopState.BranchReflectorIsBusy ||
                   status.state == DesktopState.BranchReflectorIsCaching ||
                   status.state == DesktopState.NoPotentialBranchReflectors;
        }

        /// <summary>
        ///     Desktop states that indicate a branch reflector anomaly
        /// </summary>
        /// <param name="state">desktop state</param>
        /// <returns>Is the state anomalous</returns>
        public static bool IsBranchReflectorAnomalousState(DesktopState state) {
            return (state == DesktopState.BranchReflectorIsBusy ||
                    state == DesktopState.BranchReflectorIsCaching ||
                    state == DesktopState.NoPotentialBranchReflectors);
        }

        /// <summary>
        /// True when the desktop is not in loading/recovering state.
        /// </summary>
        public static bool ActualBaseImageAvailable(DesktopServiceStatus status) {
            // Both conditions must hold, so a status with a non-null actualBaseImage still reports
            // false while in Provisioning, Migration or DownloadImage.
            return status.actualBaseImage != null && ActualBaseImageAvailable(status.state);
        }

        private static bool ActualBaseImageAvailable(DesktopState state) {
            switch (state) {
                case DesktopState.Provisioning:
                case DesktopState.Migration:
                case DesktopState.DownloadImage:
                    return false;
            }
            // Any state not listed above, including combined flag values, counts as having the
            // base image available.
            return true;
        }

        public static bool IsInLayerCapture(DesktopState state) {
            // Covers the initializing and settled forms of both pre- and post-layer recording,
            // plus RecordingLayer itself.
            switch (state) {
                case DesktopState.PostLayerRecording:
                case DesktopState.PostLayerRecording_Initializing:
                case DesktopState.PreLayerRecording:
                case DesktopState.PreLayerRecording_Initializing:
                case DesktopState.RecordingLayer:
                    return true;
            }

            return false;
        }
    }
}
