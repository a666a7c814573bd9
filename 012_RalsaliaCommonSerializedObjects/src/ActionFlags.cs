using System;

namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// What the server asks a CVD's device to do, or notes about the CVD, as bits. Callers spell
    /// several flags in more than one way; each spelling is an alias of the one value.
    /// Pvd stores the flags as an int, so the bits a CVD keeps must stay below bit 31.
    /// </summary>
    [Flags]
    [Serializable]
    public enum ActionFlags : long
    {
        None = 0,
        Empty = None,

        /// <summary>
        /// Forget the base image the device has just received.
        /// </summary>
        ForgetBootData = 1L << 0,
        ACTION_FLAGS_FORGET_NEW_BI = ForgetBootData,
        ForceMachineCleanup = ForgetBootData,

        /// <summary>
        /// Ignore the base image and layers the device had before.
        /// </summary>
        ForgetBootImage = 1L << 1,
        ACTION_FLAGS_IGNORE_OLD_BI = ForgetBootImage,
        LayersIgnoreClean = ForgetBootImage,

        DriverLibrary = 1L << 2,
        ACTION_FLAGS_DRIVER_LIBRARY_SYNC = DriverLibrary,

        /// <summary>
        /// An OS migration waits; device provisioning sets it too, beside DeviceProvisioning.
        /// </summary>
        PendingMigration = 1L << 3,
        BI_Migration = PendingMigration,
        OSVersionUpdate = PendingMigration,

        IsLayerWarmup = 1L << 4,
        LayersWarmup = IsLayerWarmup,

        MCleanup = 1L << 5,
        MachineCleanup = MCleanup,

        RestoreSystemOnly = 1L << 6,
        SystemOnlyRestore = RestoreSystemOnly,
        ACTION_FLAGS_OS_REFRESH = RestoreSystemOnly,

        ForceUpload = 1L << 7,
        FORCE_PVD_UPDATE = ForceUpload,

        RestoreInProgress = 1L << 8,
        Restoring = RestoreInProgress,

        RestoreUserData = 1L << 9,
        InPlaceUserRestore = RestoreUserData,
        ACTION_FLAGS_PROFILE_REFRESH = RestoreUserData,

        DeviceProvisioning = 1L << 10,
        Provisioning = DeviceProvisioning,
        ServerFlag = DeviceProvisioning,
        FirstTime_Update = DeviceProvisioning,

        DevicePartitioning = 1L << 11,
        Repartition = DevicePartitioning,

        /// <summary>
        /// Record an app layer on a reference CVD.
        /// </summary>
        LayerRecord = 1L << 12,
        LayersRecord = LayerRecord,
        Capture = LayerRecord,

        FullScan = 1L << 13,
        ACTION_FLAGS_FULL_TREE_ENUM = FullScan,

        CaptureInProgress = 1L << 14,
        ProvisioningPaused = 1L << 15,
        RestorePaused = 1L << 16,

        DownloadOnly = 1L << 17,
        OfflineOnly = DownloadOnly,

        CVD_IMPORTED = 1L << 18,
        WAIT_FOR_SMALL_PROFILES = 1L << 19,
        ACTION_FLAGS_BASE_IMAGE_SYNC = 1L << 20,
        ACTION_FLAGS_EFS_BASE_IMAGE_SYNC = 1L << 21,
        ACTION_FLAGS_FORCE_REBOOT = 1L << 22,
        ACTION_FLAGS_ALLOW_REBOOT = 1L << 23,

        // Layer update and layer task flags.
        UPDATING_APP_LAYER = 1L << 24,
        UPDATING_BIM = 1L << 25,
        IMPORTING_APP_LAYER = 1L << 26,
        UPDATING_APP_IN_CVD = 1L << 27,
        FORCE_UPDATE = 1L << 28,
        Manual = 1L << 29,
        TraditionalLayers = 1L << 30,
        CaptureTask = 1L << 32,
        DtoTask = 1L << 33,
        RetryTask = 1L << 34,
        CreateBaseImageTask = 1L << 35,
        Logout = 1L << 36,
        Login = 1L << 37,
        ArtifactsOnly = 1L << 38,
        ExploreAppLayers = 1L << 39
    }
}
