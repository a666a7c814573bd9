/*
 * Defines byte-backed codes used for dispatched tasks: task names, task outcome states and
 * dispatcher types.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
    public enum TaskName : byte
    {
        /// <summary>
        /// TaskName starts at 1, so a zero-initialized value matches no task.
        /// </summary>
        CaptureBI = 1,
        RemoveCvd = 2,
        AssignDevice = 3,
        RevertCvd = 4,
        TestBIRulesDraft = 5,
        AssignBaseImage = 6,
        MoveCvd = 7,
        RemoveVolume = 8,
        CreateReferenceCvdFromBi = 9,
        ForceRemoveVolume = 10,
        ArchiveCvd = 11,
        ImportDrivers = 12,
        AssignAppLayer = 13,
        Enforce = 14,
        MoveServiceFiles = 15,
        RemoveApp = 16,
        CollectSysreports = 17,
        MigrateDownloadOnly = 18,
        PrepareBi = 19,
        Migration = 20,
        DeviceProvisioning = 21,
        CaptureAppLayer = 22,
        RunReport = 23,
        VirtulDiskAppCapture = 24,
        BaseImageDownloadOnly = 25,
        AppLayerDownloadOnly = 26,
        ApplyLayers = 27,
        ExportSystemSettings = 28,
        ImportSystemSettings = 29,
        DeviceProvisioningDownloadOnly = 30,
    }

    [Serializable]
    public enum TaskStatusCode : byte
    {
        /// <summary>
        /// Values are implicit with Failed at 0, so a zero-initialized status reads as Failed.
        /// </summary>
        Failed,
        Canceled,
        Running,
        Paused,
        Done
    }

    [Serializable]
    public enum TaskDispatcherType : byte
    {
        ServerTask = 1,
        ManagementTask = 2,
        /// <summary>
        /// Any is 1 | 2 = 3, the union of both types, so a test such as (type &amp; ServerTask) !=
        /// 0 holds for Any as well as for ServerTask.
        /// </summary>
        Any = 1 | 2
    }
}
