namespace Ralsalia.Server.Tools.Installation
{
    /// <summary>
    /// The sequence numbers of the upgrade steps of versions 2.0 to 3.1 (ServerUpgrade20ToLatest,
    /// database versions 92 to 120): they follow step 40 and come before step 70.
    /// </summary>
    public enum ServerUpgradeSqlScript
    {
        DeleteAssignmentsWithoutCvd = 41,
        AddIndicesToAssignment,
        AddStatusCodeColumnToTaskInfo,
        UpgradeMoveCvdWorkTask,
        DeleteCvdSizeStatsAndDeviceConnectivityStatsTables,
        Upgrade20_AddDeviceOperationProgress,
        Upgrade20_UpdateCollectionFilters_UnifiedProgress,
        UpgradeCreateReferenceCvdFromBiWorkTask,
        Upgrade20_UpgradeUserProfileTable,
        Upgrade20_AddPvdDomainInfo,
        Upgrade20_AddSecurityProducts,
        Upgrade20_AddOSLicenseType,
        Upgrade20_UpdateBIWithCvdCountView,
        Upgrade20_RemoveCentralConfigSizeLimit,
        Upgrade21_LaptopColumnNullable,
        Upgrade25_DriverLibVolumeChange,
        Upgrade25_AddContainerObjectUpdateTime,
        Upgrade25_AddLicenseKeyTable,
        Upgrade25_AddTaskInfoIdToWorkQueue,
        Upgrade25_RaiseOsLicenseTypeLimit,
        Upgrade25_ChangeUpTimeType,
        Upgrade25_AddIndex,
        Upgrade30_UpgradeMoveCvdWorkTask,
        Upgrade30_AddBRColumn,
        Upgrade30_AddNetRateColumn,
        Upgrade30_UpdateToHourlySnapshot,
        Upgrade31_ExtendAdGroupsTable,
        Upgrade31_AddBranchReflectorIndex,
        Upgrade31_RecreateAdGroupsTableIndex
    }
}
