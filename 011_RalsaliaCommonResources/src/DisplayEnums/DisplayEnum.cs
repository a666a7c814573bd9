/*
 * Builds display tables that pair the integer values of several server enumerations with localized
 * texts. Each class derives from DisplayEnum<int> and fills itself in its constructor by casting
 * each enum member to int and passing it to Add with a string from ServerEnumStrings or
 * ServerErrors. TransactionStatusStringEnum also defines two codes of its own and keeps a list of
 * server codes left without text. Its constructor then checks that the enum sizes match the added
 * and ignored entries, and throws if they do not.
 */
using System;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Web;

namespace Ralsalia.Common.Resources.DisplayEnums
{
    /// <summary>
    /// Table of USB port policy texts; Serializable lets an instance be serialized along with the
    /// objects that hold it.
    /// </summary>
    [Serializable]
    public class UsbPortsStringEnum : DisplayEnum<int>
    {
        /// <summary>
        /// Fills the table with one text for each of the three UsbPorts members named here: Block,
        /// Allowed and Custom.
        /// </summary>
        public UsbPortsStringEnum()
        {
            Add((int)UsbPorts.Block, ServerEnumStrings.UsbPorts_Blocked);

            Add((int)UsbPorts.Allowed, ServerEnumStrings.UsbPorts_Allowed);

            Add((int)UsbPorts.Custom, ServerEnumStrings.UsbPorts_Custom);
        }
    }

    /// <summary>
    /// Table of network connection type texts, keyed by the int value of ConnectionType.
    /// </summary>
    [Serializable]
    public class ConnectionTypeStringEnum : DisplayEnum<int>
    {
        /// <summary>
        /// Registers four connection types; the ConnectionType.Block value is paired with the
        /// ConnectionType_Blocked text.
        /// </summary>
        public ConnectionTypeStringEnum()
        {
            Add((int)ConnectionType.Allow, ServerEnumStrings.ConnectionType_Allowed);

            Add((int)ConnectionType.Shared, ServerEnumStrings.ConnectionType_Shared);

            Add((int)ConnectionType.Bridged, ServerEnumStrings.ConnectionType_Bridged);

            Add((int)ConnectionType.Block, ServerEnumStrings.ConnectionType_Blocked);
        }
    }

    /// <summary>
    /// Table of operating system version texts, keyed by the int value of OSVersion.
    /// </summary>
    [Serializable]
    public class OSVersionStringEnum : DisplayEnum<int>
    {
        /// <summary>
        /// Registers one entry per OSVersion member listed here, from Other through Win2012R2; a
        /// member not listed has no text in this table.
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

            Add((int)OSVersion.Win8_0, ServerEnumStrings.OSVersion_Win8_0);

            Add((int)OSVersion.Win8_0x64, ServerEnumStrings.OSVersion_Win8_0x64);

            Add((int)OSVersion.Win8_1, ServerEnumStrings.OSVersion_Win8_1);

            Add((int)OSVersion.Win8_1x64, ServerEnumStrings.OSVersion_Win8_1x64);

            // The embedded Windows 7 entries come after Win8_1x64 here; the order of Add calls
            // does not change which text a value maps to, since each entry is keyed by its own
            // value.
            Add((int)OSVersion.Win7Embedded, ServerEnumStrings.OSVersion_Win7Embedded);
            Add((int)OSVersion.Win7EmbeddedX64, ServerEnumStrings.OSVersion_Win7EmbeddedX64);
            // The WinPe member is paired with the resource named OSVersion_WinPe5, so changing
            // either name means updating this line by hand.
            Add((int)OSVersion.WinPe, ServerEnumStrings.OSVersion_WinPe5);

            Add((int)OSVersion.Win10, ServerEnumStrings.OSVersion_Win10);
            Add((int)OSVersion.Win10x64, ServerEnumStrings.OSVersion_Win10x64);
            Add((int)OSVersion.Win2012R2, ServerEnumStrings.OSVersion_Win2012R2);
        }
    }

    /// <summary>
    /// Table of disk partition style texts, keyed by the int value of the PartitionStyle constants.
    /// </summary>
    [Serializable]
    public class PartitionStyleStringEnum : DisplayEnum<int>
    {
        /// <summary>
        /// Registers MBR, GPT, RAW and UNKNOWN, the four PartitionStyle members used here.
        /// </summary>
        public PartitionStyleStringEnum()
        {
            Add((int)PartitionStyle.PARTITION_STYLE_MBR, ServerEnumStrings.PartitionStyle_MBR);

            Add((int)PartitionStyle.PARTITION_STYLE_GPT, ServerEnumStrings.PartitionStyle_GPT);

            Add((int)PartitionStyle.PARTITION_STYLE_RAW, ServerEnumStrings.PartitionStyle_Raw);

            Add((int)PartitionStyle.PARTITION_STYLE_UNKNOWN, ServerEnumStrings.PartitionStyle_Unknown);
        }
    }

    /// <summary>
    /// Table of state texts for RvmInstanceState, keyed by each state's int value.
    /// </summary>
    [Serializable]
    public class RvmInstanceStatusStringEnum : DisplayEnum<int>
    {
        /// <summary>
        /// Registers each RvmInstanceState member listed, including the download sub-states, the
        /// Pending states and the later states such as Retired and NeedsAttention.
        /// </summary>
        public RvmInstanceStatusStringEnum()
        {
            Add((int)RvmInstanceState.InvalidData, ServerEnumStrings.RvmInstanceState_InvalidData);

            Add((int)RvmInstanceState.Active, ServerEnumStrings.RvmInstanceState_Active);

            Add((int)RvmInstanceState.Revoked, ServerEnumStrings.RvmInstanceState_Revoked);

            Add((int)RvmInstanceState.Expired, ServerEnumStrings.RvmInstanceState_Expired);

            Add((int)RvmInstanceState.CacheAboutToExpire, ServerEnumStrings.RvmInstanceState_CacheAboutToExpire);

            Add((int)RvmInstanceState.Downloading, ServerEnumStrings.RvmInstanceState_Downloading);

            Add((int)RvmInstanceState.Download_Paused, ServerEnumStrings.RvmInstanceState_DownloadingPaused);

            Add((int)RvmInstanceState.Download_Failed, ServerEnumStrings.RvmInstanceState_DownloadingFailed);

            Add((int)RvmInstanceState.Download_Cancelled, ServerEnumStrings.RvmInstanceState_DownloadingCancelled);

            Add((int)RvmInstanceState.Download_Complete, ServerEnumStrings.RvmInstanceState_DownloadingCompleted);

            // From here the Add calls run without blank lines, but they work exactly like the ones
            // above.
            Add((int)RvmInstanceState.Preparing, ServerEnumStrings.RvmInstanceState_Preparing);
            Add((int)RvmInstanceState.PendingSync, ServerEnumStrings.RvmInstanceState_PendingSync);
            Add((int)RvmInstanceState.PendingLockout, ServerEnumStrings.RvmInstanceState_PendingLockout);
            Add((int)RvmInstanceState.PendingReactivate, ServerEnumStrings.RvmInstanceState_PendingReactivate);
            Add((int)RvmInstanceState.PendingExpired, ServerEnumStrings.RvmInstanceState_PendingExpired);
            Add((int)RvmInstanceState.Obsolete, ServerEnumStrings.RvmInstanceState_Obsolete);
            Add((int)RvmInstanceState.Needs_Download, ServerEnumStrings.RvmInstanceState_NeedsDownload);
            Add((int)RvmInstanceState.Blocked, ServerEnumStrings.RvmInstanceState_Blocked);
            Add((int)RvmInstanceState.Djoin_Failed, ServerEnumStrings.RvmInstanceState_DjoinFailed);
            Add((int)RvmInstanceState.PendingWipe, ServerEnumStrings.RvmInstanceState_PendingWipe);
            Add((int)RvmInstanceState.Wiped, ServerEnumStrings.RvmInstanceState_Wiped);
            Add((int)RvmInstanceState.Deleted, ServerEnumStrings.RvmInstanceState_Deleted);
            Add((int)RvmInstanceState.Invalid_SourceVm, ServerEnumStrings.RvmInstanceState_InvalidSourceVm);
            Add((int)RvmInstanceState.UploadSucceed, ServerEnumStrings.RvmInstanceState_UploadSucceed);
            Add((int)RvmInstanceState.RetireCancelling, ServerEnumStrings.RvmInstanceState_RetireCancelling);
            Add((int)RvmInstanceState.Retired, ServerEnumStrings.RvmInstanceState_Retired);
            Add((int)RvmInstanceState.NeedsAttention, ServerEnumStrings.RvmInstanceState_NeedsAttention);
        }
    }

    /// <summary>
    /// Table of texts for ServerError.Code results. Its constructor fails if a code is neither
    /// given a text nor listed as ignored.
    /// </summary>
    [Serializable]
    public class TransactionStatusStringEnum : DisplayEnum<int>
    {
        /// <summary>
        /// Display codes for server codes that share a meaning but need texts of their own; they
        /// sit above every ServerError.Code value.
        /// </summary>
        public enum ErrorsCodes
        {
            /// <summary>
            /// Starting at 1000 keeps these keys from clashing with ServerError.Code values in the
            /// same table. The next member takes 1001 implicitly.
            /// </summary>
            AccinstMobileIdAlreadyInUse = 1000,
            /// <summary>
            /// Its value is 1001, one above AccinstMobileIdAlreadyInUse, because the enum gives it
            /// no explicit value.
            /// </summary>
            AccinstUserCannotCreateMobileIdForUser
        }

        /// <summary>
        /// Codes that deliberately get no text. The field is private and is read only by the count
        /// check at the end of the constructor, so its only job is to account for those codes.
        /// </summary>
        private readonly System.Collections.ObjectModel.Collection<ServerError.Code> ignoreList = new System.Collections.ObjectModel.Collection<ServerError.Code>();
        /// <summary>
        /// Adds the texts, records the ignored codes, and then runs a count check. The check must
        /// come last, because it counts everything added and ignored before it.
        /// </summary>
        public TransactionStatusStringEnum()
        {
            // Each server code is added under its int value. Callers can then look up a text from
            // the raw numeric code.
            Add((int)ServerError.Code.Success, ServerErrors.Success);

            Add((int)ServerError.Code.FileNotFound, ServerErrors.FileNotFound);
            Add((int)ServerError.Code.DiskWriteFailed, ServerErrors.DiskWriteFailed);
            Add((int)ServerError.Code.DiskReadFailed, ServerErrors.DiskReadFailed);
            Add((int)ServerError.Code.IncorrectManifestData, ServerErrors.IncorrectManifestData);
            Add((int)ServerError.Code.InvalidParameter, ServerErrors.InvalidParameter);
            Add((int)ServerError.Code.Timeout, ServerErrors.Timeout);
            Add((int)ServerError.Code.BadImageVersion, ServerErrors.BadImageVersion);
            Add((int)ServerError.Code.NetworkError, ServerErrors.NetworkError);
            Add((int)ServerError.Code.InternalError, ServerErrors.InternalError);

            Add((int)ServerError.Code.InProgress, ServerErrors.InProgress);
            Add((int)ServerError.Code.ServerInternalError, ServerErrors.ServerInternalError);
            Add((int)ServerError.Code.SignatureMismatchError, ServerErrors.SignatureMismatchError);
            Add((int)ServerError.Code.UploadPartiallySucceededError, ServerErrors.UploadPartiallySucceededError);
            Add((int)ServerError.Code.NotEnoughDiskSpace, ServerErrors.NotEnoughDiskSpace);

            Add((int)ServerError.Code.CanceledByUser, ServerErrors.CanceledByUser);
            Add((int)ServerError.Code.ThresholdExceeded, ServerErrors.ThresholdExceeded);

            Add((int)ServerError.Code.BaseImageNoLongerExists, ServerErrors.BaseImageNoLongerExists);
            Add((int)ServerError.Code.ServerNotEnoughDiskSpace, ServerErrors.ServerNotEnoughDiskSpace);

            Add((int)ServerError.Code.InconsistentReflectorState, ServerErrors.InconsistentReflectorState);
            Add((int)ServerError.Code.ConnectFailure, ServerErrors.ConnectFailure);

            Add((int)ServerError.Code.SoftwareVersionNeedUpgrade, ServerErrors.SoftwareVersionNeedUpgrade);
            Add((int)ServerError.Code.SoftwareVersionRejected, ServerErrors.SoftwareVersionRejected);

            Add((int)ServerError.Code.RemoteStorageNotAvailable, ServerErrors.RemoteStorageNotAvailable);

            Add((int)ServerError.Code.CannotAccessEncryptedFile, ServerErrors.CannotAccessEncryptedFile);
            Add((int)ServerError.Code.CannotEncryptFile, ServerErrors.CannotEncryptFile);

            Add((int)ServerError.Code.PartialDiffOutOfSync, ServerErrors.PartialDiffOutOfSync);

            Add((int)ServerError.Code.VssFailure, ServerErrors.VssFailure);

            Add((int)ServerError.Code.PvdNotAssigned, ServerErrors.PvdNotAssigned);
            Add((int)ServerError.Code.Suspended, ServerErrors.Suspended);
            Add((int)ServerError.Code.ArchiveNoLongerAvailable, ServerErrors.ArchiveNoLongerAvailable);
            Add((int)ServerError.Code.PvdPending, ServerErrors.PvdPending);
            Add((int)ServerError.Code.InvalidAgentState, ServerErrors.InvalidAgentState);

            Add((int)ServerError.Code.StorageCorrupted, ServerErrors.StorageCorrupted);
            Add((int)ServerError.Code.Deferred, ServerErrors.Deferred);
            // These two keys come from ErrorsCodes, not ServerError.Code. Their values, 1000 and
            // 1001, sit in the same int key space as the server codes above.
            Add((int)ErrorsCodes.AccinstMobileIdAlreadyInUse, ServerErrors.AccinstMobileIdAlreadyInUse);
            Add((int)ErrorsCodes.AccinstUserCannotCreateMobileIdForUser, ServerErrors.AccinstUserCannotCreateMobileIdForUser);

            // Each code added here is counted in the check below in place of a text. A code must
            // appear either in an Add call or in this list, but not in both, or the counts will
            // not match.
            ignoreList.Add(ServerError.Code.InvalidMailbox);
            ignoreList.Add(ServerError.Code.NoCalculations);
            ignoreList.Add(ServerError.Code.RejectedContainer);
            ignoreList.Add(ServerError.Code.FileTransferError);
            ignoreList.Add(ServerError.Code.FlattenningError);
            ignoreList.Add(ServerError.Code.DatabaseError);
            ignoreList.Add(ServerError.Code.AlreadyAuthenticated);
            ignoreList.Add(ServerError.Code.Authenticating);
            ignoreList.Add(ServerError.Code.PendingRemoval);
            ignoreList.Add(ServerError.Code.BranchReflectorRetry);
            ignoreList.Add(ServerError.Code.RetryAuthenticate);
            ignoreList.Add(ServerError.Code.BiClonePending);
            ignoreList.Add(ServerError.Code.PendingUserAuthentication);
            ignoreList.Add(ServerError.Code.UserAuthenticationFailed);
            ignoreList.Add(ServerError.Code.UserAuthenticationNotAvailable);
            ignoreList.Add(ServerError.Code.CurrentlyNotSupportedAction);
            ignoreList.Add(ServerError.Code.SoftwareVersionIsTooOld);
            ignoreList.Add(ServerError.Code.SoftwareVersionIsIncompatible);
            ignoreList.Add(ServerError.Code.ProvisioningBiClonePending);
            ignoreList.Add(ServerError.Code.RebaseBiClonePending);
            ignoreList.Add(ServerError.Code.BranchReflectorAbsence);
            ignoreList.Add(ServerError.Code.BranchReflectorBusy);
            ignoreList.Add(ServerError.Code.BranchReflectorCaching);
            ignoreList.Add(ServerError.Code.GatewayAuthenticationRequired);
            ignoreList.Add(ServerError.Code.GatewayWrongFormat);
            ignoreList.Add(ServerError.Code.GatewayNetworkError);
            ignoreList.Add(ServerError.Code.GatewayServerInternalError);
            ignoreList.Add(ServerError.Code.GatewayRegistrationFailed);
            ignoreList.Add(ServerError.Code.GatewayDuplicateRegistration);
            ignoreList.Add(ServerError.Code.OfflineDomainJoinFailed);
            ignoreList.Add(ServerError.Code.SecurityExpired);
            ignoreList.Add(ServerError.Code.SecurityServiceError);
            ignoreList.Add(ServerError.Code.CouldNotRetrieveBootInfo);
            ignoreList.Add(ServerError.Code.FileNotRetrievableAtThisMoment);
            ignoreList.Add(ServerError.Code.AccinstGuidAlreadyInUse);
            ignoreList.Add(ServerError.Code.AccinstUserCannotCreateMobileId);
            ignoreList.Add(ServerError.Code.DiskLetterChanged);
            ignoreList.Add(ServerError.Code.UploadCorrupt);
            ignoreList.Add(ServerError.Code.UploadTooLarge);
            ignoreList.Add(ServerError.Code.UploadFilesQuotaExceeded);
            ignoreList.Add(ServerError.Code.UploadDirectoryTooLarge);
            ignoreList.Add(ServerError.Code.UploadAborted);
            ignoreList.Add(ServerError.Code.TransferredAlready);
            ignoreList.Add(ServerError.Code.DatabaseLock);
            ignoreList.Add(ServerError.Code.CompletedAlready);
            ignoreList.Add(ServerError.Code.FailedToApplyChanges);
            ignoreList.Add(ServerError.Code.VolumeLayerCreationFailed);
            ignoreList.Add(ServerError.Code.VssSnapshotValidationFailed);

            // Compares the sizes of the two enums with the number of texts plus the number of
            // ignored codes. Suppose each Add call adds one entry to Values. The 37 Add calls and
            // 48 ignored codes then total 85, so the check passes only when ServerError.Code has
            // 83 members alongside the 2 in ErrorsCodes. Adding a new ServerError.Code member
            // without an Add or ignoreList line makes this check fail.
            if (Enum.GetValues(typeof(ServerError.Code)).Length + Enum.GetValues(typeof(ErrorsCodes)).Length != Values.Count + ignoreList.Count)
            {
                // The exception is thrown from the constructor, so any code that creates this
                // table fails at that point. The message does not say which code was missed.
                throw new ArgumentException("One of ServerError enum name was not assigned");
            }
        }
    }
}
