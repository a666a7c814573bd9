/*
 * Numbers transaction kinds explicitly from 1 to 16, so no member is 0 and a default-initialized
 * value matches no kind.
 */
namespace Ralsalia.Common.SerializedObjects
{
    public enum TransactionType
    {
        UpdateBaseImage = 1,
        BaseImageVerification = 2,
        RestorePrefetch = 3,
        RestoreStreaming = 4,
        SteadyState = 5,
        DayZero = 6,
        FileLevelRestore = 7,
        Internal = 8,
        BaseImageCaching = 9,
        BranchReflector = 10,
        DriversAndTools = 11,
        DriversAndToolsCaching = 12,
        WindowsOsMigration = 13,
        DeviceProvisioning = 14,
        UpdateAppLayer = 15,
        Sync = 16
    }
}
