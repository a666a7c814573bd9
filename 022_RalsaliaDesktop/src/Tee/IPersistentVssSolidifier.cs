/*
 * Contract for data kept across a persistent snapshot: saving a manifest and the upload type when
 * needed, recording or clearing the snapshot set id and volumes, cleanup, and two policy checks.
 */
using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Tee
{
    public interface IPersistentVssSolidifier
    {
        void SaveManifestIfNeeded(IStreamingManifest manifest, string path);
        void CleanAllPersistentIngredients();
        void SetPersistentVssInfo(string snapshotSetId, VSS_VOLUME[] volumes);
        void ClearPersistentVssInfo();
        bool ShouldTakePersistentVss();
        bool ShouldReleaseVssOnShutdown();
        void SaveUploadTypeIfNeeded();
    }
}
