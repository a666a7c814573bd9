using System;
using System.Diagnostics.CodeAnalysis;

namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Do not change numeric values for existing members. Append new members.
    /// </summary>
    [Serializable]
    [Flags]
    public enum DesktopState
    {
        /// <summary>
        /// Action states carry the Action bit 0x4000; combining them with Initializing (0x1000)
        /// gives the _Initializing members, e.g. 0x4001 | 0x1000 = 0x5001.
        /// </summary>
        Initializing = 0x00001000,
        UploadChanges = 0x00004001,
        Restore = 0x00004002,
        Streaming = 0x00004003,
        DownloadImage = 0x00004004,
        Rebase = 0x00004006,
        Migration = 0x00004007,
        SetDriverLibrary = 0x00004008,
        RestoreUserData = 0x00004009,
        Provisioning = 0x0000400a,
        PreLayerRecording = 0x0000400b,
        PostLayerRecording = 0x0000400c,
        EmptyUpload = 0x0000400d,
        LiveAppDelivery = 0x0000400e,

        /// <summary>
        /// Idle is zero, so HasFlag(Idle) is always true; test for Idle with equality.
        /// </summary>
        Idle = 0x00000000,
        /// <summary>
        /// PendingUpgrade (0x10000100) also contains this bit, so a bit test for PendingReboot
        /// matches PendingUpgrade as well.
        /// </summary>
        PendingReboot = 0x00000100,
        ForcedReboot = 0x20000000,
        PendingUpgrade = 0x10000100,
        /// <summary>
        /// These low values count up and share bits (0x13 contains the bits of 0x11 and 0x12), so
        /// they must be compared as whole values, not tested as flags.
        /// </summary>
        PvdPending = 0x00000011,
        PvdNotAssigned = 0x00000012,
        Suspended = 0x00000013,
        Malfunction = 0x00000014,
        Throttled = 0x00000015,

        PendingUserAuthentication = 0x00000016,
        Snoozed = 0x00000017,
        BranchReflectorIsBusy = 0x00000018,
        ProvisioningBiClonePending = 0x00000019,
        RecordingLayer = 0x0000001A,
        NoPotentialBranchReflectors = 0x0000001B,
        BranchReflectorIsCaching = 0x0000001C,
        /// <summary>
        /// Holds the bits of PendingUserAuthentication (0x16) plus 0x04000000, so a bit test for
        /// PendingUserAuthentication matches this member too.
        /// </summary>
        PendingUserAuthentication_Gateway = 0x04000016,
        Repairing = 0x0000001D,
        WriteFilter = 0x0000001E,
        Scanning = 0x0000001F,
        /// <summary>
        /// Bits that the tray tests on their own: a paused action, a password waiting to be sent,
        /// and a download of the minimum material only.
        /// </summary>
        PausedSubstate = 0x00010000,
        PasswordPending = 0x00020000,
        DSSTATE_MINIMUM_MATERIAL_FLAG = 0x00040000,

        Finalizing = 0x00002000,
        /// <summary>
        /// Set in every action state, e.g. Restore 0x4002 = 0x4000 | 0x2.
        /// </summary>
        Action = 0x00004000,

        /// <summary>
        /// 0x4000 | 0x0100 | 0x4003 = 0x4103.
        /// </summary>
        PendingRebootStreaming = Action | PendingReboot | Streaming, // 0x00004103
        UploadChanges_Initializing = Initializing | UploadChanges, // 0x00005001
        Restore_Initializing = Initializing | Restore, // 0x00005002
        DownloadImage_Initializing = Initializing | DownloadImage, // 0x00005004
        Rebase_Initializing = Initializing | Rebase, // 0x00005006
        Migration_Initializing = Initializing | Migration, // 0x00005007
        SetDriverLibrary_Initializing = Initializing | SetDriverLibrary, // 0x00005008
        RestoreUserData_Initializing = Initializing | RestoreUserData, // 0x00005009
        Provisioning_Initializing = Initializing | Provisioning, // 0x0000500a
        PreLayerRecording_Initializing = Initializing | PreLayerRecording, // 0x0000500b
        PostLayerRecording_Initializing = Initializing | PostLayerRecording, // 0x0000500c
        EmptyUpload_Initializing = Initializing | EmptyUpload, // 0x0000500d
        LiveAppDelivery_Initializing = Initializing | LiveAppDelivery, // 0x0000500e

        /// <summary>
        /// Bits of the forced restores of older versions (a snapshot, the reference CVD, a VHD),
        /// which the legacy CVD integrity check leaves alone.
        /// </summary>
        ForcingRestoreSnapshot = 0x00100000,
        ForcingRestoreReference = 0x00200000,
        ForcingRestoringVhd = 0x00400000
    }

    public enum DesktopStateWebExt
    {
        /// <summary>
        /// Kept apart from DesktopState; 0x50 does not collide with any DesktopState member.
        /// </summary>
        Archived = 0x00000050
    }
}
