/*
 * Declares molding of restore, restore-user-data and rebase manifests, gathering streaming
 * ingredients, marking single manifest nodes as streaming, and freeing the manifests.
 */
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public interface IRestoreManifestMolder
    {
        void MoldRestoreManifests();
        void MoldRestoreUserDataManifests();
        void MoldRebaseManifests();
        void GatherStreamingIngredients();
        void MarkStreamingNode(ManifestNode node);
        void FreeManifests();
    }
}
