/*
 * Download-only migration status numbered from 1, so the enum default of zero matches no member.
 */
namespace Ralsalia.Common
{
    public enum MigrationDownloadOnlyStatusTypes
    {
        Failed = 1,
        Downloading = 2,
        Completed = 3
    }
}
