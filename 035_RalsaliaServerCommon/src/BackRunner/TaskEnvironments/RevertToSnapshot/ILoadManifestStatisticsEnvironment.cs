/*
 * Loads one streaming manifest and stores four settable totals: file and byte counts overall and
 * for EFS files.
 */
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.RevertToSnapshot
{
    public interface ILoadManifestStatisticsEnvironment : IStepServerCommonEnvironment
    {
        IStreamingManifest LoadManifest();

        long TotalFileCount { get; set; }
        long TotalBytes { get; set; }
        long TotalEfsBytes { get; set; }
        long TotalEfsFileCount { get; set; }
    }
}
