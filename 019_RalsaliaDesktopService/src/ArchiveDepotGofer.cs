/*
 * Fetches the streaming manifest of one archived image version and keeps it in the manifest cache.
 * GetArchiveManifest builds the image key from the server container, returns the cached copy when
 * one exists, and otherwise downloads the manifest into a temporary file and stores it in the
 * cache. The download is asynchronous: the agent reports back through OnCallCompleted, which
 * records the status and pulses the shared syncObject, while the requesting thread waits on it.
 * fetchLock lets only one fetch run at a time, because every download writes to the same temporary
 * path and shares lastStatus and callCompleted.
 */
using System;
using System.Threading;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class ArchiveDepotGofer
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(ArchiveDepotGofer));

        private IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        private ServerError lastStatus;
        /// <summary>
        /// Monitor object shared by the waiting thread and the agent's completion callback; both
        /// build their synchronizer on it.
        /// </summary>
        private object syncObject = new object();
        private readonly object fetchLock = new object();
        /// <summary>
        /// Set by the callback so that WaitForCompletion can skip waiting when the call has already
        /// finished. Reset before each download.
        /// </summary>
        private volatile bool callCompleted = false;

        /// <summary>
        ///     Called when the agent completes its network read operation.
        ///     Puts the result in lastStatus (copy of the return status) and raises
        ///     the sync object.
        /// </summary>
        private void OnCallCompleted(ServerError status)
        {
            logger.DebugFormat("Call completed with status {0}", status);
            using (var sync = T.Self.CreateSynchronizer(syncObject))
            {
                // The flag is set before the pulse so that a waiter that checks it later does not
                // block.
                callCompleted = true;
                lastStatus = status;
                sync.Pulse();
            }
        }

        /// <summary>
        /// Download and cache archive manifest that was captured with the given version
        /// </summary>
        public IStreamingManifest GetArchiveManifest(ImageVersion version)
        {
            // fetchLock serializes whole fetches. The synchronizer is held for the full lookup and
            // download so that the callback's pulse pairs with this request's wait.
            lock (fetchLock)
            using (var sync = T.Self.CreateSynchronizer(syncObject))
            {
                var imageInfo = CreateImageInfo(version);
                // A null image key means the container has no server record, so there is nothing
                // to look up and null is returned.
                if (imageInfo == null)
                {
                    return null;
                }

                var cachedPath = T.Self.GetManifestCache().Lookup(imageInfo);
                if (cachedPath != null)
                {
                    // A cached manifest that cannot be read yields null here. It does not trigger
                    // a new download.
                    return SafeReadStreamingManifest(cachedPath);
                }

                return DownloadArchiveManifestAndCache(sync, imageInfo);
            }
        }

        private IStreamingManifest DownloadArchiveManifestAndCache(ISynchronizer sync, ImageInfo imageInfo)
        {
            // Returns null only when the server reported BadImageVersion; any other failure throws
            // out of this call.
            var path = DownloadArchiveManifest(sync, imageInfo.ImageIdentifier.Version);
            if (path == null)
            {
                return null;
            }

            // Store hands back the cache's own path, and that path is the one read, so the
            // temporary file is not the source of the result.
            var cachedPath = T.Self.GetManifestCache().Store(imageInfo, path);
            return SafeReadStreamingManifest(cachedPath);
        }

        private ImageInfo CreateImageInfo(ImageVersion version)
        {
            var container = T.Self.GetContainer();
            if (container.ServerCvd == null)//Primary container is not created on ignition
            {
                return null;
            }

            // The image key combines the server container's numeric id, narrowed to int, with the
            // requested version.
            var imageIdentifier = new ImageIdentifier((int)container.ServerCvd.PvdId.Id, version);
            return new ImageInfo(imageIdentifier, ImageType.Machine);
        }

        private IStreamingManifest SafeReadStreamingManifest(string path)
        {
            try
            {
                // Any exception while reading or upgrading is logged at debug level and turned
                // into null, so callers see a missing manifest rather than an error.
                return T.Self.ReadStreamingManifestAndUpgradeIfNeeded(path);
            }
            catch (Exception ex)
            {
                logger.DebugFormat("Failed reading archive manifest from {0}, error: {1}", path, ex.ToString());
                return null;
            }
        }

        private string DownloadArchiveManifest(ISynchronizer sync, ImageVersion version)
        {
            callCompleted = false;
            var pathLore = T.Self.GetPathLore();
            // The agent writes the manifest into this stream. The using block ends after the wait,
            // so the stream stays open until the callback has fired.
            using (IFileStream fileStream = win32FileSystem.CreateNonThrottledFileStream(pathLore.GetPath(SpecialPath.TempArchiveStreamingManifestPath)))
            {
                T.Self.GetAgent().GetMachineManifest(version, fileStream, OnCallCompleted);
                WaitForCompletion(sync);
            }

            // lastStatus holds whatever OnCallCompleted stored for this call.
            if (lastStatus.IsSuccess)
            {
                return pathLore.GetPath(SpecialPath.TempArchiveStreamingManifestPath);
            }

            // BadImageVersion is treated as "no such archive" and gives null. Every other
            // non-success status becomes a GoferException carrying that status.
            if (lastStatus != ServerError.BadImageVersion)
            {
                throw new GoferException(lastStatus);
            }
            return null;
        }

        private void WaitForCompletion(ISynchronizer sync)
        {
            if (!callCompleted)
            {
                // The wait is infinite, so a callback that never fires blocks this thread, and
                // fetchLock, indefinitely.
                sync.Wait(Timeout.Infinite);
            }
        }
    }
}
