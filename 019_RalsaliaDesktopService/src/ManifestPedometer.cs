/*
 * Walks a streaming manifest through T.Self.ModifyManifest, running a caller-given action on each
 * node and counting progress on a shared token. The constructor must run first: it sets the
 * marquee supplement state and resets the token's counts and totals before Go starts the walk,
 * which calls WalkNode for each node.
 */
using System;
using Ralsalia.Agent;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Walks a given manifest tree, reporting progress per node.
    /// </summary>
    public class ManifestPedometer
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(ManifestPedometer));
        private IStreamingManifest manifest;
        private IProgressToken progressToken;
        private Action<ManifestNode> action;

        public static IStreamingManifest WalkManifest(IStreamingManifest manifest,
            IProgressToken progress, Action<ManifestNode> innerAction, DesktopSupplementState state)
        {
            // Builds a pedometer and walks in one call; the result is whatever manifest
            // ModifyManifest returns.
            return new ManifestPedometer(manifest, progress, innerAction, state).Go();
        }

        public ManifestPedometer(IStreamingManifest manifest,
            IProgressToken progress, Action<ManifestNode> innerAction, DesktopSupplementState supplementState)
        {
            this.manifest = manifest;
            progressToken = progress;
            action = innerAction;
            SetupProgressTotals(supplementState);
        }

        private void SetupProgressTotals(DesktopSupplementState state)
        {
            T.Self.GetMarquee().SetSupplementState(state);

            progressToken.ByteCount = 0;
            progressToken.FileCount = 0;
            // Totals are taken from the manifest before any node is walked, so a progress display
            // sees the full size from the start.
            progressToken.TotalBytes = manifest.TotalFileSize;
            progressToken.TotalFiles = (ulong)manifest.TotalFileCount;

            logger.TraceFormat("SetupProgressTotals TotalBytes {0}, TotalFiles {1}",
                manifest.TotalFileSize, manifest.TotalFileCount);
        }

        #region religion

        /// <summary>
        /// Walks every node of the manifest, applying the action to each.
        /// </summary>
        /// <returns>The resulting manifest.</returns>
        public IStreamingManifest Go()
        {
            return T.Self.ModifyManifest(
                manifest,
                WalkNode);
        }
        #endregion

        public void WalkNode(ManifestNode node)
        {
            // The quit check and IO throttle run before the action, so a quit stops the walk
            // before that node's work is done.
            T.Self.GetQuitEvent().CheckQuitEvent();
            T.Self.GetThrottler().ThrottleIo();
            action.Invoke(node);
            // Counted only after the action returns; with a ManualProgressToken this setter throws
            // CancelException once the transfer is canceled.
            ++progressToken.FileCount;
        }
    }
}
