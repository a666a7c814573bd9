namespace Ralsalia.Server.Common.MessageQueue
{
    /// <summary>
    /// Values are explicit. Retired types keep their numbers under renamed members, so no number
    /// gets a second meaning. A new type takes the next free number, 34.
    /// </summary>
    public enum MessageType
    {
        RejectDevice = 1,
        RemoveDevice = 2,
        SetLogLevel = 3,
        UpdateLogParameters = 4,
        SuspendDevice = 5,
        RemoveCvd_DEPRECATED = 6,
        WakeupDevice = 7,
        AutoSuspendDevice = 8,
        CancelDownload = 9,
        DumpInfo = 10,
        DisconnectClient = 11,
        UnmountVolumes = 12,
        RefreshServer = 13,
        CancelBiCaching = 14,
        RestartClient = 15,
        FlushSisTxLog = 16,
        SetLocalConfigParameter_DEPRECATED = 17,
        MountVolumes = 18,
        CollectSysreportOnDevice = 19,
        AutoCreateCvd = 20,
        CancelActiveDownloads = 21,
        RunCvdIntegrityOnCvd = 22,
        UpdatePersistentCaches = 23,
        RemoteAssistance_REMOVED = 24,
        RunLayerIntegrity = 25,
        StopServer = 26,
        GetProbHandlerNetworkMeasures = 27,
        DumpQueuesContents = 28,

        CollectSysreportOnServer = 29,
        CollectSysreportOnManagement = 30,
        BroadcastWakeOnLan = 31,
        StartZombieMode = 32,
        ConfigureBranchReflector = 33
    }
}
