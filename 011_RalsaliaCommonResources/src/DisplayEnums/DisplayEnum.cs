using System;
using Ralsalia.Common.Server.Action;

namespace Ralsalia.Common.Resources.DisplayEnums
{
    /// <summary>
    /// Display names for the UsbPortsType settings Blocked, Allowed and Custom, keyed by their
    /// integer value.
    /// </summary>
    [Serializable]
    public class UsbPortsStringEnum : DisplayEnum<int>
    {
        public UsbPortsStringEnum()
        {
            Add((int)UsbPortsType.Blocked, ServerEnumStrings.UsbPorts_Blocked);

            Add((int)UsbPortsType.Allowed, ServerEnumStrings.UsbPorts_Allowed);

            Add((int)UsbPortsType.Custom, ServerEnumStrings.UsbPorts_Custom);
        }
    }

    /// <summary>
    /// Display names for ConnectionType values, keyed by their integer value.
    /// </summary>
    [Serializable]
    public class ConnectionTypeStringEnum : DisplayEnum<int>
    {
        public ConnectionTypeStringEnum()
        {
            Add((int)ConnectionType.Allowed, ServerEnumStrings.ConnectionType_Allowed);

            Add((int)ConnectionType.Shared, ServerEnumStrings.ConnectionType_Shared);

            Add((int)ConnectionType.Bridged, ServerEnumStrings.ConnectionType_Bridged);

            Add((int)ConnectionType.Blocked, ServerEnumStrings.ConnectionType_Blocked);
        }
    }

    /// <summary>
    /// Display names for OSVersion values, keyed by their integer value.
    /// </summary>
    [Serializable]
    public class OSVersionStringEnum : DisplayEnum<int>
    {
        /// <summary>
        /// Each Add keys a label by the enum's integer value, so two OSVersion members sharing one
        /// value would collide in the map.
        /// </summary>
        public OSVersionStringEnum()
        {
            Add((int)OSVersion.Other, ServerEnumStrings.OSVersion_Other);

            Add((int)OSVersion.XP, ServerEnumStrings.OSVersion_XP);

            Add((int)OSVersion.XpEmbedded, ServerEnumStrings.OSVersion_XpEmbedded);

            Add((int)OSVersion.Vista, ServerEnumStrings.OSVersion_Vista);

            Add((int)OSVersion.Vistax64, ServerEnumStrings.OSVersion_Vistax64);

            Add((int)OSVersion.Win7, ServerEnumStrings.OSVersion_Win7);

            Add((int)OSVersion.Win7x64, ServerEnumStrings.OSVersion_Win7x64);

            // Win8 and Win8x64 use the Win8_0 resource strings, so the keys differ from the enum
            // names here.
            Add((int)OSVersion.Win8, ServerEnumStrings.OSVersion_Win8_0);

            Add((int)OSVersion.Win8x64, ServerEnumStrings.OSVersion_Win8_0x64);

            Add((int)OSVersion.Win8_1, ServerEnumStrings.OSVersion_Win8_1);

            Add((int)OSVersion.Win8_1x64, ServerEnumStrings.OSVersion_Win8_1x64);

            Add((int)OSVersion.Win7Embedded, ServerEnumStrings.OSVersion_Win7Embedded);
            Add((int)OSVersion.Win7EmbeddedX64, ServerEnumStrings.OSVersion_Win7EmbeddedX64);
            Add((int)OSVersion.WinPE5, ServerEnumStrings.OSVersion_WinPe5);

            Add((int)OSVersion.Win10, ServerEnumStrings.OSVersion_Win10);
            Add((int)OSVersion.Win10x64, ServerEnumStrings.OSVersion_Win10x64);
            Add((int)OSVersion.Win2012R2, ServerEnumStrings.OSVersion_Win2012R2);
        }
    }

    /// <summary>
    /// Display names for PartitionStyle values, keyed by their integer value.
    /// </summary>
    [Serializable]
    public class PartitionStyleStringEnum : DisplayEnum<int>
    {
        public PartitionStyleStringEnum()
        {
            Add((int)PartitionStyle.MBR, ServerEnumStrings.PartitionStyle_MBR);

            Add((int)PartitionStyle.GPT, ServerEnumStrings.PartitionStyle_GPT);

            Add((int)PartitionStyle.RAW, ServerEnumStrings.PartitionStyle_Raw);

            Add((int)PartitionStyle.Unknown, ServerEnumStrings.PartitionStyle_Unknown);
        }
    }

    /// <summary>
    /// Display names for RvmInstanceState values, keyed by their integer value.
    /// </summary>
    [Serializable]
    public class RvmInstanceStatusStringEnum : DisplayEnum<int>
    {
        /// <summary>
        /// Every RvmInstanceState member listed here gets its RvmInstanceState_ label. Unlike the
        /// transaction status map, nothing checks that the enum is fully covered, so a new state
        /// shows no name until it is added here.
        /// </summary>
        public RvmInstanceStatusStringEnum()
        {
            Add((int)RvmInstanceState.InvalidData, ServerEnumStrings.RvmInstanceState_InvalidData);

            Add((int)RvmInstanceState.Active, ServerEnumStrings.RvmInstanceState_Active);

            Add((int)RvmInstanceState.Revoked, ServerEnumStrings.RvmInstanceState_Revoked);

            Add((int)RvmInstanceState.Expired, ServerEnumStrings.RvmInstanceState_Expired);

            Add((int)RvmInstanceState.CacheAboutToExpire, ServerEnumStrings.RvmInstanceState_CacheAboutToExpire);

            Add((int)RvmInstanceState.Downloading, ServerEnumStrings.RvmInstanceState_Downloading);

            Add((int)RvmInstanceState.DownloadingPaused, ServerEnumStrings.RvmInstanceState_DownloadingPaused);

            Add((int)RvmInstanceState.DownloadingFailed, ServerEnumStrings.RvmInstanceState_DownloadingFailed);

            Add((int)RvmInstanceState.DownloadingCancelled, ServerEnumStrings.RvmInstanceState_DownloadingCancelled);

            Add((int)RvmInstanceState.DownloadingCompleted, ServerEnumStrings.RvmInstanceState_DownloadingCompleted);

            Add((int)RvmInstanceState.Preparing, ServerEnumStrings.RvmInstanceState_Preparing);
            Add((int)RvmInstanceState.PendingSync, ServerEnumStrings.RvmInstanceState_PendingSync);
            Add((int)RvmInstanceState.PendingLockout, ServerEnumStrings.RvmInstanceState_PendingLockout);
            Add((int)RvmInstanceState.PendingReactivate, ServerEnumStrings.RvmInstanceState_PendingReactivate);
            Add((int)RvmInstanceState.PendingExpired, ServerEnumStrings.RvmInstanceState_PendingExpired);
            Add((int)RvmInstanceState.Obsolete, ServerEnumStrings.RvmInstanceState_Obsolete);
            Add((int)RvmInstanceState.NeedsDownload, ServerEnumStrings.RvmInstanceState_NeedsDownload);
            Add((int)RvmInstanceState.Blocked, ServerEnumStrings.RvmInstanceState_Blocked);
            Add((int)RvmInstanceState.DjoinFailed, ServerEnumStrings.RvmInstanceState_DjoinFailed);
            Add((int)RvmInstanceState.PendingWipe, ServerEnumStrings.RvmInstanceState_PendingWipe);
            Add((int)RvmInstanceState.Wiped, ServerEnumStrings.RvmInstanceState_Wiped);
            Add((int)RvmInstanceState.Deleted, ServerEnumStrings.RvmInstanceState_Deleted);
            Add((int)RvmInstanceState.InvalidSourceVm, ServerEnumStrings.RvmInstanceState_InvalidSourceVm);
        }
    }

    /// <summary>
    /// Display names for ServerError codes used as transaction or transfer status, keyed by the
    /// code's integer value.
    /// </summary>
    [Serializable]
    public class TransactionStatusStringEnum : DisplayEnum<int>
    {
        /// <summary>
        /// Holds the ServerError codes that are accounted for without a label. It is filled only in
        /// the constructor and is read only by the coverage check.
        /// </summary>
        private readonly System.Collections.ObjectModel.Collection<ServerError.Code> ignoreList = new System.Collections.ObjectModel.Collection<ServerError.Code>();
        /// <summary>
        /// Maps each transfer status code to its ServerErrors text. The map must cover the whole
        /// ServerError.Code enum, as enforced at the end of the constructor.
        /// </summary>
        public TransactionStatusStringEnum()
        {
            Add((int)ServerError.Code.OP_STATUS_SUCCESS, ServerErrors.Success);

            Add((int)ServerError.Code.OP_STATUS_FILE_NOT_FOUND, ServerErrors.FileNotFound);
            Add((int)ServerError.Code.OP_STATUS_DISK_WRITE_FAILED, ServerErrors.DiskWriteFailed);
            Add((int)ServerError.Code.OP_STATUS_DISK_READ_FAILED, ServerErrors.DiskReadFailed);
            Add((int)ServerError.Code.OP_STATUS_INCORRECT_MANIFEST_DATA, ServerErrors.IncorrectManifestData);
            Add((int)ServerError.Code.OP_STATUS_INVALID_PARAMETER, ServerErrors.InvalidParameter);
            Add((int)ServerError.Code.OP_STATUS_TIMEOUT, ServerErrors.Timeout);
            Add((int)ServerError.Code.OP_STATUS_BAD_IMAGE_VERSION, ServerErrors.BadImageVersion);
            Add((int)ServerError.Code.OP_STATUS_NETWORK_ERROR, ServerErrors.NetworkError);
            Add((int)ServerError.Code.OP_STATUS_INTERNAL_ERROR, ServerErrors.InternalError);

            Add((int)ServerError.Code.OP_STATUS_INPROGRESS, ServerErrors.InProgress);
            Add((int)ServerError.Code.OP_STATUS_SERVERINTERNALERROR, ServerErrors.ServerInternalError);
            Add((int)ServerError.Code.OP_STATUS_SIGNATURE_MISMATCH_ERROR, ServerErrors.SignatureMismatchError);
            Add((int)ServerError.Code.OP_STATUS_UPLOAD_PARTIALLY_SUCCEEDED_ERROR, ServerErrors.UploadPartiallySucceededError);
            Add((int)ServerError.Code.OP_STATUS_DDS_NO_SPACE, ServerErrors.NotEnoughDiskSpace);

            Add((int)ServerError.Code.OP_STATUS_CANCELED_BY_USER, ServerErrors.CanceledByUser);
            Add((int)ServerError.Code.OP_STATUS_THRESHOLD_EXCEEDED, ServerErrors.ThresholdExceeded);

            Add((int)ServerError.Code.OP_STATUS_BASE_IMAGE_NO_LONGER_EXISTS, ServerErrors.BaseImageNoLongerExists);
            Add((int)ServerError.Code.OP_STATUS_SERVER_ERR_NO_SPACE, ServerErrors.ServerNotEnoughDiskSpace);

            Add((int)ServerError.Code.OP_STATUS_REFLECTOR_STATE_INCONSISTENT, ServerErrors.InconsistentReflectorState);
            Add((int)ServerError.Code.OP_STATUS_CONNECT_FAILURE, ServerErrors.ConnectFailure);

            Add((int)ServerError.Code.OP_STATUS_SOFTWARE_VERSION_NEED_UPGRADE, ServerErrors.SoftwareVersionNeedUpgrade);
            Add((int)ServerError.Code.OP_STATUS_SOFTWARE_VERSION_REJECTED, ServerErrors.SoftwareVersionRejected);

            Add((int)ServerError.Code.OP_STATUS_CANT_PERFORM_OPERATION_RSS_NOT_AVAILABLE, ServerErrors.RemoteStorageNotAvailable);

            Add((int)ServerError.Code.OP_STATUS_CAN_NOT_ACCESS_ENCRYPTED_FILE, ServerErrors.CannotAccessEncryptedFile);
            Add((int)ServerError.Code.OP_STATUS_CAN_NOT_ENCRYPT_FILE, ServerErrors.CannotEncryptFile);

            Add((int)ServerError.Code.OP_STATUS_PARTIAL_FILE_OUT_OF_SYNC, ServerErrors.PartialDiffOutOfSync);

            Add((int)ServerError.Code.OP_STATUS_VSS_FAILURE, ServerErrors.VssFailure);

            Add((int)ServerError.Code.OP_STATUS_POOL_NOT_ASSIGNED, ServerErrors.PvdNotAssigned);
            Add((int)ServerError.Code.OP_STATUS_SUSPENDED, ServerErrors.Suspended);
            Add((int)ServerError.Code.OP_STATUS_ARCHIVE_NO_LONGER_AVAILABLE, ServerErrors.ArchiveNoLongerAvailable);
            Add((int)ServerError.Code.OP_STATUS_POOL_PENDING, ServerErrors.PvdPending);
            Add((int)ServerError.Code.OP_STATUS_INVALID_AGENT_STATE, ServerErrors.InvalidAgentState);

            Add((int)ServerError.Code.OP_STATUS_STORAGE_CORRUPTED, ServerErrors.StorageCorrupted);
            Add((int)ServerError.Code.OP_STATUS_DEFERRED, ServerErrors.Deferred);

            // Codes listed here are deliberately given no display string. They count towards the
            // coverage check below, so a code moved from this list to an Add call must be removed
            // here at the same time.
            ignoreList.Add(ServerError.Code.OP_STATUS_GENERAL_ERROR);
            ignoreList.Add(ServerError.Code.OP_STATUS_BASE_IMAGE_TOO_SMALL);
            ignoreList.Add(ServerError.Code.OP_STATUS_OPTIMIZATION_ON_HOLD);
            ignoreList.Add(ServerError.Code.OP_STATUS_SERVER_ERR_MGMT_SERVICE_NOT_AVAILABLE);
            ignoreList.Add(ServerError.Code.OP_STATUS_CONNECTION_SHUTDOWN);
            ignoreList.Add(ServerError.Code.OP_STATUS_FORECAST_INIT_IN_PROGRESS);
            ignoreList.Add(ServerError.Code.OP_STATUS_FORECAST_PENDING);
            ignoreList.Add(ServerError.Code.OP_STATUS_TOO_MANY_IO_ERRORS);
            ignoreList.Add(ServerError.Code.OP_STATUS_PENDING_DIR_ELEMENT_MOVE);
            ignoreList.Add(ServerError.Code.OP_STATUS_POTENTIAL_DATA_CORRUPTION);
            ignoreList.Add(ServerError.Code.OP_STATUS_PENDING_BLOB_DELETE);
            ignoreList.Add(ServerError.Code.OP_STATUS_PENDING_SCOUR);
            ignoreList.Add(ServerError.Code.OP_STATUS_PENDING_BLOB_WRITE);

            ignoreList.Add(ServerError.Code.OP_STATUS_SERVER_FILE_BEING_ACCESSED);
            ignoreList.Add(ServerError.Code.OP_STATUS_DEDUP_STORE_INDEX_FILE_FULL);
            ignoreList.Add(ServerError.Code.OP_STATUS_HASH_COLLISION);
            ignoreList.Add(ServerError.Code.OP_STATUS_DEDUP_INTERNAL_FILES_BECAME_TOO_BIG);
            ignoreList.Add(ServerError.Code.OP_STATUS_DEDUP_CHECKSUM_ERROR);
            ignoreList.Add(ServerError.Code.OP_STATUS_DEDUP_PENDING_INDEX_ENTRIES);

            ignoreList.Add(ServerError.Code.OP_STATUS_CANNOT_DELETE_BASE_IMAGE);
            ignoreList.Add(ServerError.Code.OP_STATUS_CVD_NOT_FOUND);
            ignoreList.Add(ServerError.Code.OP_STATUS_NOT_INITIALIZED);
            ignoreList.Add(ServerError.Code.OP_STATUS_ALREADY_INITIALIZED);
            ignoreList.Add(ServerError.Code.OP_STATUS_INVALID_REQUEST);
            ignoreList.Add(ServerError.Code.OP_STATUS_POOL_PENDING_DELETION);
            ignoreList.Add(ServerError.Code.OP_STATUS_MEMBER_ALREADY_EXIST);
            ignoreList.Add(ServerError.Code.OP_STATUS_ARCHIVE_EXIST);
            ignoreList.Add(ServerError.Code.OP_STATUS_POOL_NOT_EXISTS);
            ignoreList.Add(ServerError.Code.OP_STATUS_NOT_A_MEMBER);
            ignoreList.Add(ServerError.Code.OP_STATUS_ADUC_ERROR);

            // The guard checks only counts: every ServerError.Code value must either have a
            // display string added above or sit in ignoreList, or construction throws. A new enum
            // member with neither makes this constructor fail; a code that was both added and
            // ignored, or a duplicate enum value, shifts the totals and can hide a missing one, so
            // keep each code in exactly one place.
            if (Enum.GetValues(typeof(ServerError.Code)).Length != Values.Count + ignoreList.Count)
            {
                throw new ArgumentException("One of ServerError enum name was not assigned");
            }
        }
    }
}
