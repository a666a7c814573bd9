/*
 * Declares six hive operations, each taking only a real path: merge, live merge, rebase merge,
 * restore, migration merge and user data restore.
 */
namespace Ralsalia.Desktop.Service
{
    public interface IHiveCocoon
    {
        void MergeHive(string realPath);
        void LiveMergeHive(string realPath);
        void RebaseMergeHive(string realPath);
        void RestoreHive(string realPath);
        void MigrationMergeHive(string realPath);
        void RestoreUserDataHive(string realPath);
    }
}
