using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common
{
    /// <summary>
    /// Check ActionFlag constants.
    /// </summary>
    public static class ActionFlagsUtility
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ActionFlagsUtility));

        /// <summary>
        /// Resets given flag(s) from the given flags.
        /// </summary>
        public static ActionFlags ClearFlags(ActionFlags flags, params ActionFlags[] clearingFlags)
        {
            ActionFlags flagsBefore = flags;
            foreach (ActionFlags clearingFlag in clearingFlags)
            {
                // Bitwise AND with the complement clears only the bits of clearingFlag and leaves
                // every other bit as it was. An empty clearingFlags array returns flags unchanged.
                flags = (ActionFlags)((int)flags & ~(int)clearingFlag);
            }

            logger.Trace(string.Format("Clearing Action flags. flags before: {0}, after: {1}", flagsBefore, flags));
            return flags;
        }

        /// <summary>
        /// Adds given flag(s) to the given flags.
        /// </summary>
        public static ActionFlags AddFlags(ActionFlags flags, params ActionFlags[] addedFlags)
        {
            ActionFlags flagsBefore = flags;
            foreach (ActionFlags addedFlag in addedFlags)
            {
                // OR is idempotent, so adding a flag that is already set, or listing it twice,
                // changes nothing.
                flags = flags | addedFlag;
            }

            logger.Trace(string.Format("Setting Action flags. flags before: {0}, after: {1}", flagsBefore, flags));
            return flags;
        }

        /// <summary>
        /// Is ActionFlags driver library set
        /// </summary>
        public static bool IsDriverLibrarySet(ActionFlags flags)
        {
            return IsFlagSet(flags, ActionFlags.DriverLibrary);
        }

        /// <summary>
        /// Is ActionFlags PENDING_MIG set
        /// </summary>
        public static bool IsPendingMigrationSet(ActionFlags flags)
        {
            return IsFlagSet(flags, ActionFlags.PendingMigration);
        }

        /// <summary>
        /// Is ActionFlags layer warmup set
        /// </summary>
        public static bool IsLayerWarmupSet(ActionFlags flags)
        {
            return IsFlagSet(flags, ActionFlags.IsLayerWarmup);
        }

        /// <summary>
        /// Is ActionFlags MIG_CLN set
        /// </summary>
        public static bool IsMCleanupSet(ActionFlags flags)
        {
            return IsFlagSet(flags, ActionFlags.MCleanup);
        }

        /// <summary>
        /// Is ActionFlags RESTORE_SYS set
        /// </summary>
        public static bool IsRestoreSystemOnlySet(ActionFlags flags)
        {
            return IsFlagSet(flags, ActionFlags.RestoreSystemOnly);
        }

        /// <summary>
        /// Check if force upload is set.
        /// </summary>
        public static bool IsForceUploadSet(ActionFlags flags)
        {
            return IsFlagSet(flags, ActionFlags.ForceUpload);
        }

        /// <summary>
        /// Is ActionFlags RESTORE_IN_PROGRESS set
        /// </summary>
        public static bool IsRestoreInProgress(ActionFlags flags)
        {
            return IsFlagSet(flags, ActionFlags.RestoreInProgress);
        }

        /// <summary>
        /// ActionFlags contains RESTORE_UD.
        /// </summary>
        public static bool IsRestoreUserData(ActionFlags flags)
        {
            return IsFlagSet(flags, ActionFlags.RestoreUserData);
        }

        public static bool IsForgetBiSet(ActionFlags flags)
        {
            // Both bits must be set for this to be true, because IsFlagSet needs every bit of the
            // mask.
            return IsFlagSet(flags, ActionFlags.ForgetBootImage|ActionFlags.ForgetBootData);
        }

        public static bool IsForgetNewBiSet(ActionFlags flags)
        {
            return IsFlagSet(flags, ActionFlags.ForgetBootData);
        }

        public static bool IsIgnoreOldBiSet(ActionFlags flags)
        {
            return IsFlagSet(flags, ActionFlags.ForgetBootImage);
        }

        /// <summary>
        /// Returns true only when all bits of checkedFlag are present. A zero checkedFlag always
        /// gives true.
        /// </summary>
        private static bool IsFlagSet(ActionFlags flags, ActionFlags checkedFlag)
        {
            return (flags & checkedFlag) == checkedFlag;
        }
        
        
        /// <summary>
        /// Is ActionFlags DEV set
        /// </summary>
        public static bool IsDeviceProvisioning(ActionFlags flags)
        {
            return IsFlagSet(flags, ActionFlags.DeviceProvisioning);
        }
        
        /// <summary>
        /// Is ActionFlags DP set
        /// </summary>
        public static bool IsDevicePartitioning(ActionFlags flags)
        {
            return IsFlagSet(flags, ActionFlags.DevicePartitioning);
        }

        /// <summary>
        /// Is ActionFlags PENDING_MIG set and not DEV
        /// </summary>
        public static bool IsMigration(ActionFlags flags)
        {
            // A device-provisioning task also carries PendingMigration, so this excludes it to
            // count only plain migrations.
            return IsPendingMigrationSet(flags) && !IsDeviceProvisioning(flags);
        }
        
        /// <summary>
        /// Is layer record set
        /// </summary>
        public static bool IsLayerRecording(ActionFlags flags)
        {
            return IsFlagSet(flags, ActionFlags.LayerRecord);
        }
        
        /// <summary>
        /// Check if partitioning is set.
        /// </summary>
        public static bool IsPartitioning(ActionFlags flags)
        {
            // Tests the same DevicePartitioning bit as IsDevicePartitioning.
            return IsFlagSet(flags, ActionFlags.DevicePartitioning);
        }
        
    }
}
