/*
 * String constants naming the states a client device can report, each value identical to its
 * identifier. The states fall into three groups: plain states, an Initializing group and a
 * Finalizing group, with Others the one value left without [StringMember]. The groups are not
 * built by a fixed rule, so code that maps a state to its initializing or finalizing form must
 * list the pairs explicitly rather than concatenate suffixes.
 */
using DocAttributes;

namespace Web.Management.MirageApi.Types
{
    [EnumToString, Since("5.3.0")]
    public class ClientStateStrings
    {
        /// <summary>
        /// Plain states; some, such as PendingReboot, Throttled or Snoozed, have no Initializing or
        /// Finalizing form at all.
        /// </summary>
        [StringMember] public const string Idle = "Idle";
        [StringMember] public const string PendingReboot = "PendingReboot";
        [StringMember] public const string ForceReboot = "ForceReboot";
        [StringMember] public const string UploadInitializing = "UploadInitializing";
        [StringMember] public const string Uploading = "Uploading";
        /// <summary>
        /// RestorePrefetch has only a Finalizing form, while RestoreStreaming has both; the
        /// Initializing group instead holds a separate RestoreInitializing.
        /// </summary>
        [StringMember] public const string RestorePrefetch = "RestorePrefetch";
        [StringMember] public const string RestoreStreaming = "RestoreStreaming";
        [StringMember] public const string UpdateLayers = "UpdateLayers";
        [StringMember] public const string RebasePrefetching = "RebasePrefetching";
        [StringMember] public const string Migration = "Migration";
        [StringMember] public const string DriverLibraryUpdate = "DriverLibraryUpdate";
        [StringMember] public const string RestoreUserData = "RestoreUserData";
        [StringMember] public const string DeviceProvisioning = "DeviceProvisioning";
        /// <summary>
        /// AppLayerRecording here and RecordingAppLayer below are distinct values, and each has its
        /// own Initializing and Finalizing forms.
        /// </summary>
        [StringMember] public const string AppLayerRecording = "AppLayerRecording";
        [StringMember] public const string AppLayerCapture = "AppLayerCapture";
        [StringMember] public const string Synchronizing = "Synchronizing";
        [StringMember] public const string PendingUpgrade = "PendingUpgrade";
        [StringMember] public const string PendingRestore = "PendingRestore";
        [StringMember] public const string PendingAssignment = "PendingAssignment";
        [StringMember] public const string Suspended = "Suspended";
        [StringMember] public const string WaitingForService = "WaitingForService";
        [StringMember] public const string Throttled = "Throttled";
        [StringMember] public const string PendingUserAuthentication = "PendingUserAuthentication";
        [StringMember] public const string Snoozed = "Snoozed";
        [StringMember] public const string BranchReflectorIsBusy = "BranchReflectorIsBusy";
        [StringMember] public const string WaitingDeviceProvisioning = "WaitingDeviceProvisioning";
        [StringMember] public const string RecordingAppLayer = "RecordingAppLayer";
        [StringMember] public const string NoPotentialBranchReflectors = "NoPotentialBranchReflectors";
        [StringMember] public const string BranchReflectorIsCaching = "BranchReflectorIsCaching";
        [StringMember] public const string PendingGatewayLogin = "PendingGatewayLogin";
        [StringMember] public const string PendingRebootStreaming = "PendingRebootStreaming";
        /// <summary>
        /// Initializing group. The uploading form is UploadInitializing, listed among the plain
        /// states above rather than here.
        /// </summary>
        [StringMember] public const string RestoreInitializing = "RestoreInitializing";
        [StringMember] public const string UpdateLayersInitializing = "UpdateLayersInitializing";
        [StringMember] public const string RebasePrefetchInitializing = "RebasePrefetchInitializing";
        [StringMember] public const string MigrationInitializing = "MigrationInitializing";
        [StringMember] public const string DriverLibraryUpdateInitializing = "DriverLibraryUpdateInitializing";
        [StringMember] public const string RestoreUserDataInitializing = "RestoreUserDataInitializing";
        /// <summary>
        /// Spelled DeviceProvisoning, so its value does not begin with the DeviceProvisioning text
        /// of the plain and Finalizing forms, and a prefix match on that state misses it.
        /// </summary>
        [StringMember] public const string DeviceProvisoningInitializing = "DeviceProvisoningInitializing";
        [StringMember] public const string AppLayerRecordingInitializing = "AppLayerRecordingInitializing";
        [StringMember] public const string AppLayerCaptureInitializing = "AppLayerCaptureInitializing";
        [StringMember] public const string SynchronizingInitializing = "SynchronizingInitializing";
        [StringMember] public const string RecordingAppLayerInitializing = "RecordingAppLayerInitializing";
        [StringMember] public const string RestoreStreamingInitializing = "RestoreStreamingInitializing";

        /// <summary>
        /// Finalizing group. Upload's form is UploadChangesFinalizing: appending Finalizing to
        /// Uploading gives UploadingFinalizing, which no constant holds.
        /// </summary>
        [StringMember] public const string UploadChangesFinalizing = "UploadChangesFinalizing";
        [StringMember] public const string RestorePrefetchFinalizing = "RestorePrefetchFinalizing";
        [StringMember] public const string UpdateLayersFinalizing = "UpdateLayersFinalizing";
        [StringMember] public const string RebasePrefetchFinalizing = "RebasePrefetchFinalizing";
        [StringMember] public const string MigrationFinalizing = "MigrationFinalizing";
        [StringMember] public const string DriverLibraryUpdateFinalizing = "DriverLibraryUpdateFinalizing";
        [StringMember] public const string RestoreUserDataFinalizing = "RestoreUserDataFinalizing";
        [StringMember] public const string DeviceProvisioningFinalizing = "DeviceProvisioningFinalizing";
        [StringMember] public const string AppLayerRecordingFinalizing = "AppLayerRecordingFinalizing";
        [StringMember] public const string AppLayerCaptureFinalizing = "AppLayerCaptureFinalizing";
        [StringMember] public const string RecordingAppLayerFinalizing = "RecordingAppLayerFinalizing";
        [StringMember] public const string RestoreStreamingFinalizing = "RestoreStreamingFinalizing";
        [StringMember] public const string SynchronizingFinalizing = "SynchronizingFinalizing";

        /// <summary>
        /// Left without [StringMember], as in the other status classes.
        /// </summary>
        public const string Others = "Others";
    };
}
