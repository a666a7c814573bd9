/*
 * Gathers what a post-revert database update reads: archive info, CVD objects, domain info, flags
 * for a system-only restore and a minimal-set archive, and four totals.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.FileSystem.Flattening;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.RevertToSnapshot
{
    public interface IUpdateDatabaseObjectsEnvironment : IStepServerCommonEnvironment
    {
        ExtendedArchiveInfo ArchiveInfo { get; }
        /// <summary>
        /// Returns a version derived from the old one it is given.
        /// </summary>
        ImageVersion GetNewVersion(ImageVersion oldVersion);

        PvdId CvdId { get; }
        CvdObjects CvdObjects { get; }
        bool RestoreSystemOnly { get; }
        long TotalFileCount { get; }
        long TotalBytes { get; }
        long TotalEfsBytes { get; }
        long TotalEfsFileCount { get; }
        DomainInfo DomainInfo { get; }
        bool ArchiveHasMinimalSet { get; }
    }
}
