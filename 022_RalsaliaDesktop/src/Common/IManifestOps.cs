/*
 * Manifest operations: reading, writing, converting, diffing, summing, pruning with a
 * ManifestOperations.NodeTestPredicate, copying nodes conditionally, and visiting or modifying
 * every node with an action. Several come as pairs, one returning IManifest and one returning
 * IStreamingManifest, for example PruneFromManifest and PruneFromManifestStreaming, or SumManifest
 * and SumManifestStreaming. The predicate type comes from Ralsalia.Desktop.Service, so every
 * pruning and copying method uses the same node test.
 */
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Common
{
    public interface IManifestOps
    {
        /// <summary>
        /// Argument order matters: the newer manifest comes first and the older one second.
        /// </summary>
        IStreamingManifest DeltaManifest(IStreamingManifest newer,
            IStreamingManifest older);

        IManifest PruneFromManifest(IStreamingManifest manifest, ManifestOperations.NodeTestPredicate predicate);

        IStreamingManifest PruneFromManifestStreaming(IStreamingManifest manifest,
            ManifestOperations.NodeTestPredicate prunePredicate);

        void WriteManifest(IManifest manifest, string path);

        void WriteStreamingManifest(IStreamingManifest manifest, string path);

        IManifest SumManifest(IStreamingManifest manifest, IStreamingManifest delta);

        IStreamingManifest SumManifestStreaming(IStreamingManifest manifest,
            IStreamingManifest delta);

        /// <summary>
        /// Nodes matching the predicate are taken from copySource and placed into the result based
        /// on manifest.
        /// </summary>
        IStreamingManifest ConditionalCopyNodes(IStreamingManifest manifest,
                                                       IStreamingManifest copySource,
                                                       ManifestOperations.NodeTestPredicate predicate);

        IManifest ConvertManifest(IStreamingManifest manifest);

        IManifest ReadManifest(string name);

        /// <summary>
        /// Unlike ReadManifest, this overload returns a streaming manifest and may upgrade the file
        /// it reads.
        /// </summary>
        IStreamingManifest ReadStreamingManifestAndUpgradeIfNeeded(string name);

        void VisitManifest(IStreamingManifest manifest, System.Action<ManifestNode> action);
        
        IStreamingManifest ModifyManifest(IStreamingManifest manifest, System.Action<ManifestNode> action);

        /// <summary>
        /// This overload takes separate pre and post actions for each node, in place of the single
        /// action.
        /// </summary>
        void VisitManifest(IStreamingManifest manifest,
                                  System.Action<ManifestNode> preAction,
                                  System.Action<ManifestNode> postAction);

        IStreamingManifest PruneWithLineage(IStreamingManifest manifest,
                                                   ManifestOperations.NodeTestPredicate predicate,
                                                   bool removeRoot);

        /// <summary>
        /// Same inputs as the overload above, but it writes the result to resultPath and returns
        /// nothing.
        /// </summary>
        void PruneWithLineage(string resultPath,
                                     IStreamingManifest manifest,
                                     ManifestOperations.NodeTestPredicate predicate,
                                     bool removeRoot);

        IStreamingManifest PruneAndCopySignatures(IStreamingManifest currentManifest,
            IStreamingManifest updatedManifest);

        /// <summary>
        /// Builds a manifest from an explicit list of file paths, read through the given
        /// IVssFileSystem.
        /// </summary>
        IManifest BuildManifestFromFiles(string[] paths, IVssFileSystem vssFileSystem);
        void WriteStreamingManifestAtomically(IStreamingManifest manifest, string path);
    }
}
