/*
 * An obsolete enum of client activity states, used as the value type of the obsolete
 * CVD_DEVICE_CLIENT_STATUS filter field. It is serialized by member name under the query
 * namespace, not the types namespace. Values 0 to 5 form the base set, and values 6 to 56 are all
 * marked as added in 5.2.0. Many activities come in three forms: the activity itself, an
 * Initializing variant (32 to 43) and a Finalizing variant (44 to 56).
 */
using System;
using System.Runtime.Serialization;
using Web.Management.MirageApi.Core;

namespace Web.Management.MirageApi.Types
{
    /// <summary>
    /// The contract namespace is NamespaceQuery, the same namespace FilterField uses, even though
    /// this type lives under Types.
    /// </summary>
    [DataContract(Namespace=Constants.NamespaceQuery)]
    [Obsolete]
    public enum ClientState : int
    {
        /// <summary>
        /// Idle is 0, so default(ClientState) is Idle.
        /// </summary>
        [EnumMember]
        Idle = 0,

        [EnumMember]
        PendingReboot = 1,
         
        [EnumMember]
        ForceReboot = 2,
         
        [EnumMember]
        UploadInitializing = 3,
         
        [EnumMember]
        Uploading = 4,
         
        /// <summary>
        /// Others, at 5, closes the base set; every later value carries a Since("5.2.0") marker.
        /// </summary>
        [EnumMember]
        Others = 5,

        // V 5.2

        [EnumMember]
        [DocAttributes.Since("5.2.0")]
        RestorePrefetch = 6,
        /// <summary>
        /// The attribute order differs from the member above, with Since first and EnumMember
        /// second, but each member still carries both attributes.
        /// </summary>
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        RestoreStreaming = 7,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        UpdateLayers = 8,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        RebasePrefetching = 9,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        Migration = 10,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        DriverLibraryUpdate = 11,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        RestoreUserData = 12,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        DeviceProvisioning = 13,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        AppLayerRecording = 14,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        AppLayerCapture = 15,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        Synchronizing = 16,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        PendingUpgrade = 17,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        PendingRestore = 18,
        /// <summary>
        /// The Pending states run from 17 to 19; PendingGatewayLogin (30) and
        /// PendingRebootStreaming (31) come later in the numbering.
        /// </summary>
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        PendingAssignment = 19,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        Suspended = 20,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        WaitingForService = 21,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        Throttled = 22,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        PendingUserAuthentication = 23,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        Snoozed = 24,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        BranchReflectorIsBusy = 25,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        WaitingDeviceProvisioning = 26,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        RecordingAppLayer = 27,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        NoPotentialBranchReflectors = 28,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        BranchReflectorIsCaching = 29,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        PendingGatewayLogin = 30,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        PendingRebootStreaming = 31,
        /// <summary>
        /// Values 32 to 43 are the Initializing variants; they do not follow the order of their
        /// base activities, for example RestoreStreamingInitializing is 43 while RestoreStreaming
        /// is 7.
        /// </summary>
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        RestoreInitializing = 32,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        UpdateLayersInitializing = 33,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        RebasePrefetchInitializing = 34,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        MigrationInitializing = 35,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        DriverLibraryUpdateInitializing = 36,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        RestoreUserDataInitializing = 37,
        /// <summary>
        /// The member name is the serialized value, so it must keep exactly this spelling, which
        /// differs from DeviceProvisioning (13) and DeviceProvisioningFinalizing (51).
        /// </summary>
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        DeviceProvisoningInitializing = 38,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        AppLayerRecordingInitializing = 39,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        AppLayerCaptureInitializing = 40,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        SynchronizingInitializing = 41,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        RecordingAppLayerInitializing = 42,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        RestoreStreamingInitializing = 43,
        /// <summary>
        /// Values 44 to 56 are the Finalizing variants; this one pairs with Uploading (4) and
        /// UploadInitializing (3) under a different name stem.
        /// </summary>
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        UploadChangesFinalizing = 44,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        RestorePrefetchFinalizing = 45,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        UpdateLayersFinalizing = 46,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        RebasePrefetchFinalizing = 47,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        MigrationFinalizing = 48,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        DriverLibraryUpdateFinalizing = 49,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        RestoreUserDataFinalizing = 50,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        DeviceProvisioningFinalizing = 51,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        AppLayerRecordingFinalizing = 52,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        AppLayerCaptureFinalizing = 53,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        RecordingAppLayerFinalizing = 54,
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        RestoreStreamingFinalizing = 55,
        /// <summary>
        /// The highest value, 56; the trailing comma after it has no effect on numbering.
        /// </summary>
        [DocAttributes.Since("5.2.0")]
        [EnumMember]
        SynchronizingFinalizing = 56,
    }
}
