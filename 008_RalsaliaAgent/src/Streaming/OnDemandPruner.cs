/*
 * Decides which file entries to drop from a streaming manifest because they are served on demand.
 * One constructor hashes every copy destination path of the given CreateCopyInfo items with
 * OnDemandFileConstructor.PathToSignature. The other takes data signatures directly, and
 * sigsOfPathsMode records which of the two was used. PruneFromManifest hands the matching
 * predicate to ManifestOperations.PruneFromManifest. For a file node whose key is in the set, the
 * predicate tells fileConstructor, when one is given, that the data is not needed and returns
 * true. Non-file nodes are always kept.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Agent.Streaming
{
    public class OnDemandPruner
    {
        private readonly IFileConstructor fileConstructor;
        /// <summary>
        /// In path mode this holds signatures of path strings; in signature mode it holds data
        /// signatures. A single instance never mixes the two.
        /// </summary>
        private readonly HashSet<Signature> demandedSigs = new HashSet<Signature>();
        private readonly bool sigsOfPathsMode;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(OnDemandPruner));

        public OnDemandPruner(IFileConstructor fileConstructor, IEnumerable<CreateCopyInfo> onDemandFiles)
        {
            this.fileConstructor = fileConstructor;

            sigsOfPathsMode = true;
            foreach (CreateCopyInfo info in onDemandFiles)
            {
                // Add all copies of the demanded file to the prune list
                foreach(CreateCopyInfoElement invalidatedDestination in info.Copies)
                {
                    // Only the copy destinations are added, never info's own source path.
                    // Duplicate paths collapse into one entry in the set.
                    AddDemandPath(invalidatedDestination.Path);
                }
            }
        }

        public OnDemandPruner(IFileConstructor fileConstructor, IEnumerable<Signature> onDemandSigs)
        {
            this.fileConstructor = fileConstructor;

            sigsOfPathsMode = false;
            foreach (Signature sig in onDemandSigs)
            {
                logger.TraceFormat("Added {0} to prune sigs", sig);
                demandedSigs.Add(sig);
            }
        }

        void AddDemandPath(string demandedPath)
        {
            logger.TraceFormat("Added {0} to prune paths", demandedPath);
            demandedSigs.Add(OnDemandFileConstructor.PathToSignature(demandedPath));
        }

        public void PruneFromManifest(IStreamingWriteManifest writer, IStreamingManifest manifest)
        {
            if (sigsOfPathsMode)
            {
                // In path mode a node matches when the signature of its path string is in the set,
                // regardless of its content.
                ManifestOperations.PruneFromManifest(writer, manifest, ShouldPruneByPath);
            }
            else
            {
                ManifestOperations.PruneFromManifest(writer, manifest, ShouldPruneBySig);
            }
        }

        private bool ShouldPruneByPath(ManifestNode node)
        {
            if (node.Type != EntryType.File)
            {
                return false;
            }

            var nodeSig = OnDemandFileConstructor.PathToSignature(node.Path);
            if (!demandedSigs.Contains(nodeSig))
            {
                return false;
            }

            logger.TraceFormat("Pruning {0}", node.Path);

            // Mark that the data isn't needed
            if (fileConstructor != null)
            {
                // fileConstructor may be null. In that case the node is still pruned, but no
                // constructor is told that its data is not needed.
                fileConstructor.MarkDataNotNeeded(node.ToFileProperties(null));
            }

            return true;
        }

        private bool ShouldPruneBySig(ManifestNode node)
        {
            if (node.Type != EntryType.File)
            {
                return false;
            }

            // The node type was checked above, but a File-type node that is not a FileEntry would
            // make this cast throw InvalidCastException.
            var nodeSig = ((FileEntry)node).DataSignature;
            if (!demandedSigs.Contains(nodeSig))
            {
                return false;
            }

            logger.TraceFormat("Pruning {0}", node.Path);

            // Mark that the data isn't needed
            if (fileConstructor != null)
            {
                fileConstructor.MarkDataNotNeeded(node.ToFileProperties(null));
            }

            return true;
        }
    }
}
