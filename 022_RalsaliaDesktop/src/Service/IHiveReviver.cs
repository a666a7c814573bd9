/*
 * Declares hive operations over paths: a live merge from a changeset, a full merge, and preparing
 * a hive from staging to a final path for a commit operation. It also covers superimposing a patch
 * and preparing base or app layer hives within a LayerSetContext for an ImageIdentifier.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    public interface IHiveReviver
    {
        void LiveMergeHive(string changesetPath);
        /// <summary>
        /// Six of the eight parameters are strings, so swapped arguments still compile. Keep the
        /// order patchPath, changesetPath, then sourcePath, logicalPath, origPath, oldBiPath.
        /// </summary>
        void MergeHive(string patchPath, string changesetPath, bool isNewBiInChangeset, string sourcePath, string logicalPath, string origPath, string oldBiPath, CommitOperation operation);
        void PrepareHive(string stagingPath, string finalPath, CommitOperation operation);
        void Superimpose(string patchPath, string mergeTargetPath, string logicalPath,
            LayerSetContext layerSetContext, ImageIdentifier identifier, bool isBaseImage);

        void PrepareBaseLayerHive(string patchPath, string logicalPath, LayerSetContext layerSetContext,
            ImageIdentifier identifier);

        void PrepareAppLayerHive(string patchPath, string logicalPath, LayerSetContext layerSetContext,
            ImageIdentifier identifier);
    }
}
