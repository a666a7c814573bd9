/*
 * Works out whether a container's server-side pending base image (BI) and layers differ from what
 * is actually applied, and which layers make up the change. ShouldPerformLayerChanges first rules
 * out the idle case where nothing is pending. It then reports a change if the BI is in the
 * changeset, any pending layer is not yet applied, or an applied layer has left the pending list.
 * Enforcement, triggered by a needed machine cleanup or a newer server enforce timestamp, treats
 * everything pending as changed. Null layer arrays are treated as empty throughout.
 */
namespace Ralsalia.Desktop.Service
{
    using System.Collections.Generic;
    using Ralsalia.Common;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;

    public class ChangesetCalculator
    {
        private static ILogger logger = LogFactory.GetLogger(typeof (ChangesetCalculator));

        public static bool ShouldPerformLayerChanges(IContainer container)
        {
            if (NoPendingBiAndLayers(container))
            {
                logger.Trace("Empty pending BI and layers: specifies Idle");
                return false;
            }

            return BiOrLayersChanged(container);
        }

        private static bool BiOrLayersChanged(IContainer container)
        {
            // These checks go through T.Self rather than calling this class's static methods
            // directly.
            return T.Self.IsBiInChangeSet(container) || T.Self.GetLayersChangeSet(container).Length > 0 ||
                   AnyLayerRemoved(container);
        }

        private static bool NoPendingBiAndLayers(IContainer container)
        {
            // Idle only when both hold: no usable pending BI and no pending layers. A pending BI
            // alone or a pending layer alone is enough to continue.
            return IsNullOrInvalidPendingBaseImage(container) && IsNullOrEmpty(container.ServerCvd.PendingLayers);
        }

        private static bool IsNullOrEmpty(ImageIdentifier[] pendingLayers)
        {
            if (pendingLayers == null)
            {
                return true;
            }
            return pendingLayers.Length == 0;
        }

        public static ImageIdentifier[] GetLayersChangeSet(IContainer container)
        {
            // Under enforcement, or when there are no old BI or layers, every pending layer is
            // returned, even those already applied.
            if (ShouldEnforce(container) || !ContainerLore.HasOldBiOrLayers(container))
            {
                ImageIdentifier[] layers = EmptyIfNull(container.ServerCvd.PendingLayers);
                logger.TraceFormat("Changeset layers are all pending layers: {0}", layers.Length);
                return layers;
            }

            ImageIdentifier[] pendingLayers = EmptyIfNull(container.ServerCvd.PendingLayers);
            ImageIdentifier[] actual = EmptyIfNull(container.ServerCvd.ActualLayers);

            // The list keeps pending order, and the set gives fast membership checks. For example,
            // pending [A,B,C] and actual [B,D] yield [A,C].
            List<ImageIdentifier> change = new List<ImageIdentifier>(pendingLayers);
            HashSet<ImageIdentifier> pendingLayersSet = new HashSet<ImageIdentifier>(pendingLayers);

            foreach (ImageIdentifier layer in actual)
            {
                if (pendingLayersSet.Contains(layer))
                {
                    // List.Remove drops only the first matching entry. So a layer listed twice in
                    // pending and once in actual stays in the result once.
                    change.Remove(layer);
                }
            }

            logger.TraceFormat("Layers in changeset: {0}", change.Count);
            return change.ToArray();
        }

        private static ImageIdentifier[] EmptyIfNull(ImageIdentifier[] layers)
        {
            if (layers == null)
            {
                return new ImageIdentifier[0];
            }
            return layers;
        }

        private static bool IsNullOrInvalidPendingBaseImage(IContainer container)
        {
            if (container.ServerCvd.PendingBaseImageIdentifier == null)
            {
                logger.TraceFormat("PendingBaseImageIdentifier is null");
                return true;
            }
            // Compared against the shared invalid identifier with the == operator.
            if (container.ServerCvd.PendingBaseImageIdentifier == PvdInfo.InvalidImageIdentifier)
            {
                logger.TraceFormat("PendingBaseImageIdentifier is invalid");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decides in order. A null or invalid pending BI means no change. A null actual BI, a
        /// pending BI that differs from the actual one, or no old BI each mean a change. If none of
        /// these apply, it falls back to whether enforcement applies.
        /// </summary>
        public static bool IsBiInChangeSet(IContainer container)
        {
            if (IsNullOrInvalidPendingBaseImage(container))
            {
                logger.TraceFormat("PendingBaseImageIdentifier is null or invalid, BI not in changeset");
                return false;
            }

            if (container.ServerCvd.ActualBaseImageIdentifier == null)
            {
                logger.TraceFormat("PendingBaseImageIdentifier isn't null and ActualBaseImageIdentifier is null, BI in changeset");
                return true;
            }

            if (!container.ServerCvd.PendingBaseImageIdentifier.Equals(container.ServerCvd.ActualBaseImageIdentifier))
            {
                logger.TraceFormat("PendingBaseImageIdentifier != ActualBaseImageIdentifier, BI in changeset");
                return true;
            }

            if (!ContainerLore.HasOldBi(container))
            {
                logger.TraceFormat("PendingBaseImageIdentifier isn't null and old BI is ignored, BI in changeset");
                return true;
            }

            return ShouldEnforce(container);
        }

        private static bool ShouldEnforce(IContainer container)
        {
            if (ContainerLore.MachineCleanupNeeded(container))
            {
                logger.TraceFormat("MachineCleanupNeeded, should enforce");
                return true;
            }

            // Enforcement applies when the local enforce timestamp is strictly older than the
            // server's; equal timestamps do not enforce.
            bool enforce = container.LocalCvd.EnforceTimestamp < container.ServerCvd.EnforceTimestamp;
            if (enforce)
            {
                logger.TraceFormat("Enforce timestamp changed");
            }
            return enforce;
        }

        private static bool AnyLayerRemoved(IContainer container)
        {
            // Set difference of actual minus pending. For example, pending [A] and actual [A,B]
            // leave {B}, so the result is true.
            HashSet<ImageIdentifier> layersSet = new HashSet<ImageIdentifier>(EmptyIfNull(container.ServerCvd.PendingLayers));
            HashSet<ImageIdentifier> recordedLayers = new HashSet<ImageIdentifier>(EmptyIfNull(container.ServerCvd.ActualLayers));
            recordedLayers.ExceptWith(layersSet);

            logger.TraceFormat("Actual layers which are no longer in pending layers: {0}", recordedLayers.Count);
            return recordedLayers.Count > 0;
        }
    }
}
