/*
 * Operating system flow kinds numbered from 0; MAX equals 8, the number of members before it.
 */
namespace Ralsalia.Common
{
    public enum OsFlow
    {
        RestoreFull = 0,
        RestoreApplicationAndSettings,
        RestoreUserData,
        RestoreAny,
        Rebase,
        Migration,
        DeviceProvisioning,
        ForceUpload,
        MAX
    };
}
