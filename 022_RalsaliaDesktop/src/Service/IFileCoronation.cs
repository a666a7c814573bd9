/*
 * Declares a candidate set of manifest nodes. Candidates are added with a staging path and image
 * info, then queried for a highest-wins area, a highest staging path and files to rescan.
 */
using Ralsalia.Common.Manifest;

namespace Ralsalia.Desktop.Service
{
    public interface IFileCoronation
    {
        void Reset();
        void AddCandidate(ManifestNode node, string stagingPath, Ralsalia.Common.SerializedObjects.ImageInfo imageInfo);
        bool IsInHighestWinsArea(ManifestNode node);
        string GetHighestStagingPath(ManifestNode node);
        string[] GetFilesToRescan();
    }
}
