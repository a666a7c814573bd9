/*
 * Walks every non-directory entry of a combined prefetch manifest and turns Nop entries into Skip
 * across per-image copies of the prefetch manifests. A path that is Nop in every manifest holding
 * it keeps Nop in just one of them. SutureAndBoost converts the input manifests in the
 * constructor, visits the combined manifest with SelectDirectory, then returns each manifest after
 * BoostRegistryPriority. The converted manifests live in prefetchManifests and are changed in
 * place.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    public class SkipSuture : ISkipSuture
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(SkipSuture));
        private Dictionary<ImageInfo, IManifest> prefetchManifests = new Dictionary<ImageInfo, IManifest>();

        public static Dictionary<ImageInfo, IStreamingManifest> SutureAndBoost(Dictionary<ImageInfo, IStreamingManifest> input, IStreamingManifest totalPrefetch)
        {
            SkipSuture skipSutureRule = new SkipSuture(input);
            T.Self.VisitManifest(totalPrefetch, skipSutureRule.SelectDirectory);

            return skipSutureRule.GetBoostedPrefetchManifests();
        }

        public SkipSuture(Dictionary<ImageInfo, IStreamingManifest> prefetchManifests)
        {
            foreach (ImageInfo imageInfo in prefetchManifests.Keys)
            {
                this.prefetchManifests[imageInfo] = T.Self.ConvertManifest(prefetchManifests[imageInfo]);
            }
        }

        public Dictionary<ImageInfo, IStreamingManifest> GetBoostedPrefetchManifests()
        {
            var boostedManifests = new Dictionary<ImageInfo, IStreamingManifest>();
            foreach (ImageInfo imageInfo in prefetchManifests.Keys)
            {
                boostedManifests[imageInfo] = T.Self.BoostRegistryPriority(prefetchManifests[imageInfo]);
            }
            return boostedManifests;
        }

        public void SelectDirectory(ManifestNode node)
        {
            // Directories shouldn't be modified.
            if (node.Type == EntryType.Directory)
            {
                return;
            }

            bool nonNopNodeFound;
            ManifestNode lastNopNode;
            // Every Nop met is set to Skip at this point, before it is known whether all manifests
            // agree; when a non-Nop is also found, those nodes keep Skip.
            ConvertNopNodesToSkip(node.Path, out nonNopNodeFound, out lastNopNode);

            // Either node wasn't found in any manifest, or at least one manifest has another operation (not NOP).
            if (nonNopNodeFound || lastNopNode == null)
            {
                return;
            }

            // All manifests have NOP - the last one stays NOP, while all others become FULL_SKIP (we don't need them).
            lastNopNode.Operation = ManifestOperation.Nop;
            logger.TraceFormat("{0} had nops in all manifests, all set to skip except the last one.", lastNopNode.Path);
        }

        /// <summary>
        /// nonNopNodeFound reports whether any manifest holds the path with another operation;
        /// lastNopNode stays null when no manifest holds the path as Nop.
        /// </summary>
        private void ConvertNopNodesToSkip(string path, out bool nonNopNodeFound, out ManifestNode lastNopNode)
        {
            nonNopNodeFound = false;
            lastNopNode = null;
            foreach (IManifest manifest in prefetchManifests.Values)
            {
                ManifestNode node = manifest.GetNode(path);
                if (node != null)
                {
                    if (node.Type == EntryType.Volume)
                    {
                        logger.TraceFormat("Volume {0} operation (before modification) is {1}", node.Path, node.Operation);
                    }

                    if (node.Operation == ManifestOperation.Nop)
                    {
                        lastNopNode = node;
                        node.Operation = ManifestOperation.Skip;
                    }
                    else
                    {
                        nonNopNodeFound = true;
                    }
                }
            }
        }
    }
}
