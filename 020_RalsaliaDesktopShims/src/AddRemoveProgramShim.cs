/*
 * Captures Add/Remove Programs entries from each changeset layer's software hive as layers are
 * prepared or merged, then hands them to AddRemoveProgramOnPrecommit at pre-commit. The base-layer
 * and superimpose hooks both feed one static dictionary keyed by image identifier. OnPreCommit
 * empties it after every commit, whether or not it was an image operation, so captures never carry
 * over to the next commit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class AddRemoveProgramShim : IOnPreCommit, IPrepareBaseLayerHive, IOnSuperimposeRegistryMerge
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AddRemoveProgramShim));

        /// <summary>
        /// Static, so it is shared by all instances. A later capture for the same image identifier
        /// replaces the earlier one.
        /// </summary>
        private static Dictionary<ImageIdentifier, AddRemoveProgram[]> addRemovePrograms = new Dictionary<ImageIdentifier, AddRemoveProgram[]>();

        public void OnSuperimposeRegistryMerge(string logicalPath, LayerSetContext layerSetContext, string patchKeyPrefix,
            string mergedKeyPrefix, IManifestCatalog manifestCatalog, ImageIdentifier imageIdentifier)
        {
            logger.TraceFormat("OnSuperImpose (Logical Path: {0}, layerSetContext: {1}, patchKeyPrefix: {2})",
                logicalPath, layerSetContext, patchKeyPrefix);

            AddToAddRemovePrograms(logicalPath, layerSetContext, patchKeyPrefix, imageIdentifier);
        }

        public void PrepareBaseLayerHive(string logicalPath, LayerSetContext context, string patchKeyPrefix, ImageIdentifier imageIdentifier, IManifestCatalog catalog)
        {
            logger.TraceFormat("PrepareBaseLayerHive (Logical Path: {0}, context: {1}, patchKeyPrefix: {2})",
                logicalPath, context, patchKeyPrefix);

            AddToAddRemovePrograms(logicalPath, context, patchKeyPrefix, imageIdentifier);
        }

        public void OnPreCommit(CommitParameters commitParameters)
        {
            if (commitParameters.IsImageOperation())
            {
                new AddRemoveProgramOnPrecommit(commitParameters, addRemovePrograms).Go();
            }

            addRemovePrograms.Clear();
        }

        private void AddToAddRemovePrograms(String logicalPath, LayerSetContext context, String patchKeyPrefix, ImageIdentifier imageIdentifier)
        {
            // Only changeset layers are recorded; other layer contexts and non-software hives are
            // ignored.
            if (context != LayerSetContext.ChangesetLayers)
            {
                return;
            }

            if (!IsSoftwareHive(logicalPath))
            {
                return;
            }

            addRemovePrograms[imageIdentifier] = T.Self.MineAddRemoveProgram(patchKeyPrefix);
        }

        private static bool IsSoftwareHive(string path)
        {
            // Matches by suffix, ignoring case. A path ending in \SOFTWARE counts, while one
            // ending in \SoftwareDistribution does not.
            return path.EndsWith(@"\software", StringComparison.OrdinalIgnoreCase);
        }
    }
}
