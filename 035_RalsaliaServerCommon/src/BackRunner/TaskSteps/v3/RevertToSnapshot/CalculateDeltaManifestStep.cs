using System;
using Ralsalia.Common.Manifest;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.RevertToSnapshot;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.RevertToSnapshot
{
    /// <summary>
    /// Writes the manifest of what changes from the current image (old) to the snapshot the CVD
    /// goes back to (new).
    /// </summary>
    public class CalculateDeltaManifestStep : EnvironmentTaskStepBase<ICalculateDeltaManifestEnvironment>
    {
        public CalculateDeltaManifestStep(ICalculateDeltaManifestEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            IStreamingManifest oldManifest = Environment.GetOldManifest();
            IStreamingManifest newManifest = Environment.GetNewManifest();
            try
            {
                using (IStreamingWriteManifest delta = Environment.CreateDeltaManifest())
                {
                    Environment.DeltaForUploadManifest(delta, newManifest, oldManifest);
                }
            }
            finally
            {
                Dispose(oldManifest);
                Dispose(newManifest);
            }
            return Success();
        }

        private static void Dispose(object manifest)
        {
            var disposable = manifest as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }
    }
}
