/*
 * Turns a desktop's state flags, optional transfer progress and connection status into a localized
 * status line by building a resource key and looking it up in the DesktopStateNames resources. The
 * public GetDesktopStateString overloads fill in defaults (no progress, supplement state 0,
 * connected, not verifying) and all end in the five-argument version, which picks the plain state
 * name, the Disconnected text or a cooked string. A cooked string joins an Initiating or
 * Finalizing prefix, the enum name with those flags cleared and an optional Verification suffix,
 * then may append a percentage. Ignition step text is formatted separately from its own resources.
 */
using System;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common.Resources
{
    public class DesktopStateString
    {
        public static string LocalizedIgnitionString(DesktopServiceStatus status)
        {
            // A missing resource for the key gives an empty string rather than null, so callers
            // can show the result directly.
            String stepDescription = IgnitionStepResources.GetString(status.ignitionStepDescriptionResourceKey);
            if (stepDescription == null)
            {
                return "";
            }
            else
            {
                // With parameters the resource text is used as a composite format string; without
                // them it is returned as is, so braces in it are not interpreted.
                if (status.ignitionStepDescriptionFormatParameters != null)
                {
                    return String.Format(stepDescription,
                        status.ignitionStepDescriptionFormatParameters);
                }
                else
                {
                    return stepDescription;
                }
            }
        }

        public static string GetDesktopStateString(DesktopState state)
        {
            // Null progress means no percentage suffix is added, and passing true for connected
            // means this overload never returns the Disconnected text.
            return GetDesktopStateString(state, null, 0, true);
        }

        public static string GetDesktopStateString(DesktopState state, bool isVerifyingDownload)
        {
            return GetDesktopStateString(state, null, 0, true, isVerifyingDownload);
        }

        public static string GetDesktopStateString(DesktopState state, DesktopTransferProgress progress,
            DesktopSupplementState supplementState)
        {
            return GetDesktopStateString(state, progress, supplementState, true);
        }

        public static string GetDesktopStateString(DesktopState state, DesktopTransferProgress progress,
            DesktopSupplementState supplementState, bool connected)
        {
            return GetDesktopStateString(state, progress, supplementState, connected, false);
        }

        public static string GetDesktopStateString(DesktopState state, DesktopTransferProgress progress,
            DesktopSupplementState supplementState, bool connected, bool verifyingDownload)
        {
            // The order of checks matters: initializing states are reported even when
            // disconnected, and this is the only path that passes the caller's supplement state on
            // to the percentage calculation.
            bool isInitializing = IsInitializing(state);
            if (isInitializing)
            {
                return CookString(state, supplementState, verifyingDownload, progress);
            }
            // Idle is matched by equality, so Idle combined with another flag such as
            // PendingReboot falls through to the later checks.
            if (state == DesktopState.Idle)
            {
                return GetStateString(state);
            }
            // A pending reboot is still reported while disconnected; any other disconnected state
            // becomes the Disconnected text.
            if (!connected && !PendingReboot(state))
            {
                return DesktopStateNames.Disconnected;
            }
            // This path always uses supplement state 0 for the percentage.
            return CookString(state, verifyingDownload, progress);
        }

        private static String GetStateString(DesktopState state)
        {
            String key = GetStateStringKey(state);
            // ResourceManager.GetString returns null when no resource matches the key.
            return DesktopStateNames.ResourceManager.GetString(key, DesktopStateNames.Culture);
        }

        private static String GetStateStringKey(DesktopState state)
        {
            return GetStateStringKey(state, false);
        }

        /// <summary>
        /// The key is prefix, then base name, then suffix. For example, Initializing | Streaming
        /// while verifying gives "Initiating" + "Streaming" + "Verification" =
        /// "InitiatingStreamingVerification".
        /// </summary>
        private static String GetStateStringKey(DesktopState state, bool verifyingDownload)
        {
            String prefix = GetStateKeyPrefix(state);
            String baseKey = GetBaseStateKeyString(state);
            String suffix = GetVerificationKeySuffix(state, verifyingDownload);
            return prefix + baseKey + suffix;
        }

        private static string GetVerificationKeySuffix(DesktopState state, bool isVerifyingDownload)
        {
            // Only Streaming or DownloadImage states have a separate verification text.
            if ((state & (DesktopState.Streaming | DesktopState.DownloadImage)) == 0)
            {
                return "";
            }
            // Verification text needs both a Streaming or DownloadImage flag and the verifying
            // argument; either one alone adds nothing.
            if (!isVerifyingDownload)
            {
                return "";
            }
            return "Verification";
        }

        private static String GetStateKeyPrefix(DesktopState state)
        {
            // Initializing is tested first, so a state with both flags gets the Initiating prefix.
            if ((state & DesktopState.Initializing) != 0)
            {
                return "Initiating";
            }
            if ((state & DesktopState.Finalizing) != 0)
            {
                return "Finalizing";
            }
            return String.Empty;
        }

        private static String GetBaseStateKeyString(DesktopState state)
        {
            DesktopState cleanState = CleanState(state);
            // Enum.GetName returns null for a value that is not a named member, such as an unnamed
            // flag combination; concatenating null acts as empty, so the key would be only prefix
            // plus suffix.
            return Enum.GetName(typeof(DesktopState), cleanState);
        }

        private static DesktopState CleanState(DesktopState state)
        {
            // Only this exact combination keeps Idle in the base name; any other state with
            // PendingReboot collapses to PendingReboot alone, dropping Streaming and other flags.
            if (state == (DesktopState.Idle | DesktopState.PendingReboot))
            {
                return DesktopState.Idle | DesktopState.PendingReboot;
            }
            if ((state & DesktopState.PendingReboot) != 0)
            {
                return DesktopState.PendingReboot;
            }
            // For example, Finalizing | Streaming becomes Streaming, while the prefix method
            // supplies "Finalizing" separately.
            return state & ~(DesktopState.Initializing | DesktopState.Finalizing);
        }

        public static bool IsInitializing(DesktopState state)
        {
            return ((state & DesktopState.Initializing) != 0);
        }

        public static bool IsFinalizing(DesktopState state)
        {
            return ((state & DesktopState.Finalizing) != 0);
        }

        private static bool PendingReboot(DesktopState state)
        {
            return ((state & DesktopState.PendingReboot) != 0);
        }

        public static bool IsStateWithProgress(DesktopState state)
        {
            // A pending reboot hides progress even while Streaming is still set.
            if ((state & DesktopState.PendingReboot) != 0)
            {
                return false;
            }
            return ((state & DesktopState.Streaming) != 0);
        }

        private static string CookString(DesktopState state, DesktopSupplementState supplementState, bool isVerifyingDownload,
            DesktopTransferProgress progress)
        {
            var stateKey = GetStateStringKey(state, isVerifyingDownload);
            var stateString = DesktopStateNames.ResourceManager.GetString(stateKey,
                DesktopStateNames.Culture);
            var progressSuffix = GetProgressSuffix(state, progress, supplementState);
            return stateString + progressSuffix;
        }

        private static string CookString(DesktopState state, bool isVerifyingDownload, DesktopTransferProgress progress)
        {
            // Supplement state 0 is passed for callers that have none.
            return CookString(state, 0, isVerifyingDownload, progress);
        }

        private static string GetProgressSuffix(DesktopState state, DesktopTransferProgress progress,
            DesktopSupplementState supplementState)
        {
            // Either null progress or a state without progress leaves the state text standing
            // alone.
            if (progress == null)
            {
                return "";
            }
            if (!IsStateWithProgress(state))
            {
                return "";
            }
            string progressString = GetProgressString(progress, supplementState);
            // The result reads like the state text, then " - ", then the formatted percentage.
            return " - " + progressString;
        }

        public static string GetProgressString(DesktopTransferProgress progress, DesktopSupplementState state)
        {
            var percent = DesktopTransferProgress.GetProgressPercent(state, progress);
            // PercentageFormat is a composite format resource applied to the value from
            // DesktopTransferProgress.GetProgressPercent.
            return String.Format(DesktopStateNames.PercentageFormat, percent);
        }
    }
}
