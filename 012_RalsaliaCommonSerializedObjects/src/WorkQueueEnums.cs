using System;

namespace Ralsalia.Common.SerializedObjects
{
    [Serializable]
    public enum WorkQueueEntityAction : short
    {
        /// <summary>
        /// Implicit numbers: None = 0, Cancel = 1, AutoPause = 2; Pause is set apart at 100.
        /// </summary>
        None,
        Cancel,
        AutoPause,
        Pause = 100,
        /// <summary>
        /// The administrator's resume, stop and retry of a paused or failed task, and the queue's
        /// own wake-up and configuration entries, which no dispatcher runs as tasks.
        /// </summary>
        Resume = 101,
        Stop = 102,
        Retry = 103,
        Config = 104,
        WakeupSleepTimer = 105
    }

    [Serializable]
    public enum WorkTasks : short
    {
        /// <summary>
        /// Stored as short. Members are not listed in numeric order; a new task needs a number not
        /// already used.
        /// </summary>
        Reserved = -1,
        FlattenTask = 10,
        RemoveCvdTask = 20,
        CloneBiTask = 90,
        MoveServiceFilesTask = 150,
        EternalCleanerTask = 160,
        CollectSysReportTask = 190,
        /// <summary>
        /// 30 through 80 fill the gaps between 10, 20 and 90 listed above.
        /// </summary>
        ImportBaseImageTask = 30,
        CaptureBiTask = 40,
        AssignDeviceTask = 50,
        RevertCvdTask = 60,
        TestBiRulesTask = 70,
        MoveCvdTask = 80,
        CreateCvdFromBiTask = 100,
        RemoveVolumeTask = 110,
        ForceRemoveVolumeTask = 120,
        ArchiveCvdTask = 130,
        ImportDriversTask = 140,
        RedundancyUpgradeTask = 180,
        AssignBiTask = 200,
        /// <summary>
        /// 201 and 202 sit right after 200, so nothing can be added between them.
        /// </summary>
        DeviceProvisioningTask = 201,
        AssignBiV2Task = 202,
        BiLessRebaseTask = 210,
        AutoCreateCvdTask = 220,
        SisIntegrityBackgroundTask = 230,
        CaptureAppLayerTask = 240,
        RunReportTask = 250,
        DataIntegrityScanTask = 260,
        LightIntegrityScanTask = 261,
        SetGatewayLogOnMessage = 270,
        SendEmailTask = 280,
        CaptureVirtualDiskAppLayer = 290,
        ExportSystemSettingsTask = 300,
        ImportSystemSettingsTask = 301,
        /// <summary>
        /// Older job types that TaskMonitor's busy-device check still names; nothing enqueues them.
        /// </summary>
        CreateBIJournal = 900,
        AutoCreateBIJournal = 901,
        JournalLoad = 902,
        JournalInject = 903,
        JournalMerge = 904,
        ApplyUpdate = 905,
        DetachBI = 906,
        ForceDetachBI = 907,
        RegisterPVDStart = 908,
        ForceCleanBI = 909,
        /// <summary>
        /// Tasks that run on the device for a CVD (backup, restore, layer transfers, scans);
        /// the admin API checks none is in progress before changing the CVD.
        /// </summary>
        Backup = 1000,
        UploadBackup = 1001,
        Restore = 1002,
        RestoreLayers = 1003,
        Migrate = 1004,
        MigrateImage = 1005,
        Rebase = 1006,
        Mount = 1007,
        Download = 1008,
        Scan = 1009,
        EnforceBaseImage = 1010,
        EnforceAppLayers = 1011,
        UploadData = 1012,
        AppFullUpload = 1013,
        DownloadData = 1014,
        BaseLayerDownload = 1015,
        TempLayerUpload = 1016
    }
}
