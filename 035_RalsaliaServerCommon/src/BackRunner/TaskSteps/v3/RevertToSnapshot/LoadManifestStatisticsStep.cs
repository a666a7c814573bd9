using System;
using Ralsalia.Common.Manifest;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.RevertToSnapshot;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.RevertToSnapshot
{
    /// <summary>
    /// Keeps the file and byte counts of the snapshot's manifest, encrypted files apart, for the
    /// CVD's record.
    /// </summary>
    public class LoadManifestStatisticsStep : EnvironmentTaskStepBase<ILoadManifestStatisticsEnvironment>
    {
        public LoadManifestStatisticsStep(ILoadManifestStatisticsEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            IStreamingManifest manifest = Environment.LoadManifest();
            try
            {
                Environment.TotalFileCount = manifest.TotalFileCount;
                Environment.TotalBytes = (long)manifest.TotalFileSize;
                Environment.TotalEfsBytes = (long)manifest.TotalEncryptedFileSize;
                Environment.TotalEfsFileCount = manifest.TotalEncryptedFileCount;
            }
            finally
            {
                var disposable = manifest as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
            return Success();
        }
    }
}
