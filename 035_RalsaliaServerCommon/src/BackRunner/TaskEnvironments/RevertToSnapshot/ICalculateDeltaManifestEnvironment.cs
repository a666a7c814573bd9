/*
 * Supplies an old and a new streaming manifest and a fresh writable delta manifest.
 * DeltaForUploadManifest takes that writable result first, then the two manifests as inputs.
 */
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.RevertToSnapshot
{
    public interface ICalculateDeltaManifestEnvironment : IStepServerCommonEnvironment
    {
        IStreamingManifest GetOldManifest();
        IStreamingManifest GetNewManifest();
        IStreamingWriteManifest CreateDeltaManifest();
        void DeltaForUploadManifest(IStreamingWriteManifest result, IStreamingManifest lhs, IStreamingManifest rhs);
    }
}
