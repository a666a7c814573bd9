/*
 * Downloads the files a branch reflector cache is missing for an image, one request at a time.
 * DownloadFiles records the request. ProcessDownloadRequest then takes the image manifest from the
 * manifest store, or first fetches it from the server through the agent into a store writer.
 * DownloadMissingFiles prunes that manifest to requested signatures not yet in the cache and
 * passes the result to the agent's BatchDownload with a no-op staging area and local store. Each
 * path ends in DownloadCompleted, which clears the shared request and progress token and then runs
 * the request's callbacks. Init must set the agent before IsActive or any server call is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Agent.FileSystem;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Agent.BranchCasting {
    public class BranchReflectorFileDownloader : IBranchReflectorFileDownloader {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BranchReflectorFileDownloader));

        /// <summary>
        /// Maps each image type to the type used when requesting its data; device provisioning and
        /// both driver types are requested as Machine. A type missing from this map makes
        /// BuildGetImageInfo throw KeyNotFoundException.
        /// </summary>
        private static readonly IDictionary<ImageType, ImageType> cacheTypeMap = new Dictionary<ImageType, ImageType>();

        private readonly IBranchReflectorManifestStore manifestStore;
        private readonly IBranchReflectorCache cache;

        /// <summary>
        /// The single request in flight, guarded by lock(this); null means idle. It is set in
        /// DownloadFiles and cleared in DownloadCompleted.
        /// </summary>
        private BranchReflectorDownloadRequest downloadRequest;
        /// <summary>
        /// Token of the running BatchDownload, which AbortDownload uses to cancel it; null while no
        /// batch is running.
        /// </summary>
        private IProgressToken downloadProgressToken;

        private IAgent agent;

        static BranchReflectorFileDownloader() {
            cacheTypeMap[ImageType.Machine] = ImageType.Machine;
            cacheTypeMap[ImageType.DeviceProvisioning] = ImageType.Machine;
            cacheTypeMap[ImageType.User] = ImageType.User;
            cacheTypeMap[ImageType.Drivers] = ImageType.Machine;
            cacheTypeMap[ImageType.DriversNToolsCaching] = ImageType.Machine;
        }

        public BranchReflectorFileDownloader(IBranchReflectorManifestStore manifestStore, IBranchReflectorCache cache) {
            this.manifestStore = manifestStore;
            this.cache = cache;
            downloadRequest = null;
        }

        public void Init(IAgent anAgent) {
            agent = anAgent;
        }

        /// <summary>
        /// Reads the agent's connection state, so Init must have been called first; before that,
        /// agent is null.
        /// </summary>
        public bool IsActive {
            get { return agent.Connected; }
        }

        public void DownloadFiles(ImageInfo imageInfo, long contextDeviceId, IList<Signature> filesNotInCache, Action<ServerError> callback) {
            // An empty list completes at once with Success, without touching the manifest store or
            // the agent.
            if (filesNotInCache.Count == 0) {
                callback(ServerError.Success);
                return;
            }

            lock (this) {
                // While another request is active, this call returns without storing its callback,
                // so this class never invokes that callback.
                if (downloadRequest != null) {
                    return;
                }

                downloadRequest = new BranchReflectorDownloadRequest(imageInfo, filesNotInCache, contextDeviceId);
                downloadRequest.AddCallback(callback);
            }

            // Runs outside the lock; the manifest fetch and the batch download report back through
            // callbacks.
            ProcessDownloadRequest(downloadRequest);
        }

        public void AbortDownload() {
            // download in progress, cancel it
            if (downloadProgressToken != null) {
                logger.Debug("Cancelling active downloads");
                downloadProgressToken.CancelTransfer();
            }

            // Deletes every stored manifest, so the next request fetches its manifest from the
            // server again.
            manifestStore.Clear();
        }

        private void ProcessDownloadRequest(BranchReflectorDownloadRequest request) {
            IStreamingManifest imageManifest = manifestStore.GetManifest(request.ImageInfo, request.DeviceId);
            if (imageManifest != null) {
                DownloadMissingFiles(request, imageManifest);
            } else {
                logger.InfoFormat("Manifest for image {0}, context {1} not found in manifest store, requesting manifest from server",
                    request.ImageInfo.ImageIdentifier, request.DeviceId);
                // The server writes the manifest into a temp file owned by storeWriter;
                // OnManifestComplete then either commits it under the final key or discards it.
                IBranchReflectorManifestStoreWriter storeWriter = manifestStore.AddManifest(request.ImageInfo, request.DeviceId);

                // User images are profiles: their manifest is requested per device with the
                // profile's c:\ root, while other types are fetched by image identifier alone.
                if (request.ImageInfo.ImageType == ImageType.User) {
                    agent.CacheProfileManifest(request.DeviceId, "c:\\", storeWriter.DataStream, status => OnManifestComplete(request, status, storeWriter));
                } else {
                    agent.GetBiManifest(request.ImageInfo.ImageIdentifier, storeWriter.DataStream, status => OnManifestComplete(request, status, storeWriter));
                }
            }
        }

        private void OnManifestComplete(BranchReflectorDownloadRequest request, ServerError status, IBranchReflectorManifestStoreWriter storeWriter) {
            logger.InfoFormat("Fetch manifest for {0}, context {1} from server completed, server result={2}",
                request.ImageInfo.ImageIdentifier, request.DeviceId, status);

            if (status.IsSuccess) {
                // Commit moves the temp file to its final name, so the GetManifest call that
                // follows can open it.
                storeWriter.Commit();
                IStreamingManifest manifest = manifestStore.GetManifest(request.ImageInfo, request.DeviceId);
                // Determine which manifest files we already have in cache
                DownloadMissingFiles(request, manifest);
            } else {
                // Only the stream is closed; the temp file keeps its temp name, so GetManifest
                // still returns null for this image and a later request fetches the manifest
                // again.
                storeWriter.Dispose();
                DownloadCompleted(request, status);
            }

        }

        private void DownloadMissingFiles(BranchReflectorDownloadRequest request, IStreamingManifest imageManifest) {
            // freshFilesFound is true when a requested signature does not appear anywhere in the
            // manifest.
            var reducedManifest = GetReducedManifest(imageManifest, request.Signatures, cache, out var freshFilesFound);


            if (request.ImageInfo.ImageType.Equals(ImageType.User)) {
                if (freshFilesFound) {
                    // We've encountered changes into profile files, even though profile vhdx is cached.
                    // We need to download the entire image again to maintain consistency
                    logger.InfoFormat("Profile manifest for {0} is cached, but {1} files are missing in cache. Redownloading manifest",
                        request.ImageInfo, reducedManifest.TotalDataCount);
                    // Removing the manifest and reporting Success means the next DownloadFiles for
                    // this profile finds no manifest and fetches a new one from the server.
                    manifestStore.RemoveManifest(request.ImageInfo, request.DeviceId);
                    DownloadCompleted(request, ServerError.Success);
                    return;
                }
            }

            // Example: if every requested signature is already in the cache, all file entries are
            // pruned, TotalDataCount is 0 and the request finishes without a transfer.
            if (reducedManifest.TotalDataCount == 0) {
                logger.InfoFormat("No missing files for {0}.", reducedManifest.TotalDataCount);
                //Nothing to do, we already have all the required files
                DownloadCompleted(request, ServerError.Success);
                return;
            }

            logger.InfoFormat("Initiating download of {0} files for {1} ", reducedManifest.TotalDataCount, request.ImageInfo);

            // The null staging area reports that every file needs data but no metadata, and that
            // disk space always suffices. Completion is reported through BatchDownload's result
            // callback rather than DownloadCompletionCallback.
            DownloadParametersPackage package = new DownloadParametersPackage {
                Manifest = reducedManifest,
                FileCreator = new NullFileCreator(),
                StagingArea = new NullStagingArea(),
                ImageInfo = BuildGetImageInfo(request.ImageInfo),
                Urgent = false,
                ContextId = request.DeviceId,
                DownloadCompletionCallback = null,
                ItemCallback = ItemDownloadComplete
            };

            // The token is kept so AbortDownload can cancel this batch; the result callback routes
            // the outcome to DownloadCompleted.
            downloadProgressToken = agent.BatchDownload(new List<DownloadParametersPackage>() {
                    package
                },
                new NullLocalStore(), result => DownloadCompleted(request, result));
        }

        /// <summary>
        /// Example: a User image yields a User-typed ImageInfo rooted at c:\, while a Drivers image
        /// yields a Machine-typed ImageInfo with the same identifier.
        /// </summary>
        private static ImageInfo BuildGetImageInfo(ImageInfo imageInfo) {
            if (imageInfo.ImageType == ImageType.User) {
                //We want to get 'c:\' of the profile.
                return new ImageInfo(imageInfo.ImageIdentifier, cacheTypeMap[imageInfo.ImageType], "c:\\");
            }

            return new ImageInfo(imageInfo.ImageIdentifier, cacheTypeMap[imageInfo.ImageType]);
        }

        /// <summary>
        /// Keeps only file entries that were requested and are not in the cache, then signs the
        /// pruned manifest. Example: requested {A, B}, manifest files A and C, A not cached: A is
        /// kept and C is pruned, and since B never appears, newFilesFound is true.
        /// </summary>
        private static IManifest GetReducedManifest(IStreamingManifest imageManifest, IList<Signature> signatures, IBranchReflectorCache cache, out bool newFilesFound) {
            var directAccessSignatures = new HashSet<Signature>(signatures);
            var manifestSignatures = new List<Signature>();
            IManifest result = ManifestOperations.PruneFromManifestWithContent(imageManifest,
                node => {
                    var fileEntry = node as FileEntry;
                    if (fileEntry == null) {
                        // Entries other than files are always pruned here; directories survive
                        // through ManifestContent.Both.
                        return true;
                    }

                    bool prune = !directAccessSignatures.Contains(fileEntry.DataSignature) ||
                                 cache.IsInCache(fileEntry.DataSignature);
                    // Each file entry the prune visits is recorded, whether kept or pruned, so the
                    // later Except check compares against every file seen.
                    manifestSignatures.Add(fileEntry.DataSignature);
                    return prune;
                }, ManifestContent.Both);
            result.SignManifest();

            newFilesFound = signatures.Except(manifestSignatures).Any();

            return result;
        }

        /// <summary>
        /// Per-item notifications from the batch are ignored.
        /// </summary>
        private static void ItemDownloadComplete(string obj) {

        }

        /// <summary>
        /// The request is cleared before its callbacks run, so a DownloadFiles call from inside a
        /// callback starts the next download.
        /// </summary>
        private void DownloadCompleted(BranchReflectorDownloadRequest request, ServerError status) {
            logger.InfoFormat("Image download completed: ServerError = {0}", status);

            lock (this) {
                // Clearing the token here keeps AbortDownload from cancelling a transfer that has
                // already finished.
                downloadProgressToken = null;
                downloadRequest = null;
            }
            // Runs outside the downloader lock, so callbacks may call back into this object.
            request.OnCompletion(status);
        }

        #region Null Stubs
        /// <summary>
        /// Empty local store: it offers the batch no files and no metadata, and reports an
        /// undefined file system id.
        /// </summary>
        private class NullLocalStore : ILocalStore {
            public IFileStream GetFileStream(string path) {
                return null;
            }

            public MetaData GetMetaData(string path) {
                return null;
            }

            public IEnumerable<LocalStoreEntry> EnumerateEntries() {
                return new LocalStoreEntry[0];
            }

            public FileSystemId Id {
                get { return FileSystemId.Undefined; }
            }
        }

        /// <summary>
        /// Staging area that preserves nothing and requests data for every file, but never metadata
        /// or offline files; it always reports enough disk space.
        /// </summary>
        private class NullStagingArea : IStagingArea {
            public CreationResult PreserveData(string path, Signature dataSignature) {
                return CreationResult.NotFound;
            }

            public CreationResult PreserveData(FileProperties properties) {
                return CreationResult.NotFound;
            }

            public void PreserveDirMeta(string path, Signature metaSignature) {}
            public void PreserveFileMeta(string path, Signature metaSignature) {}

            public bool NeedsPreserveFileMeta(string path) {
                return false;
            }

            public MetaData GetMetaData(string path, Signature metaSignature) {
                return null;
            }

            public long GetFileSize(string path) {
                return 0;
            }

            public bool NeedsFileData(string path, Signature dataSignature, long size) {
                return true;
            }

            public bool NeedsFileMetadata(string path, Signature metaSignature) {
                return false;
            }

            public bool NeedsDirMetadata(string path, Signature metaSignature) {
                return false;
            }

            public bool HaveEnoughDiskspace(char driveLetter, long requiredSize) {
                return true;
            }

            public bool NeedsOfflineFile(string path, long size) {
                return false;
            }

            public void CreateOfflineFile(string path, long fileSize) {}

            public void PrintIoStatistics() {}
        }
        #endregion

        /// <summary>
        /// Holds one download's image, device id and requested signatures, plus the callbacks to
        /// run when it ends; its own lock guards the callback list.
        /// </summary>
        private class BranchReflectorDownloadRequest {
            private readonly IList<Action<ServerError>> callbacks = new List<Action<ServerError>>(1);

            public BranchReflectorDownloadRequest(ImageInfo imageInfo, IList<Signature> signatures, long onBehalfOfDeviceId) {
                DeviceId = onBehalfOfDeviceId;
                ImageInfo = imageInfo;
                Signatures = signatures;
            }

            public ImageInfo ImageInfo { get; private set; }

            public IList<Signature> Signatures { get; private set; }

            public long DeviceId { get; private set; }

            public void AddCallback(Action<ServerError> callback) {
                lock (this) {
                    callbacks.Add(callback);
                }
            }

            /// <summary>
            /// Invokes the callbacks in the order they were added, while holding the request lock.
            /// </summary>
            public void OnCompletion(ServerError result) {
                lock (this) {
                    foreach (var callback in callbacks) {
                        callback(result);
                    }
                }
            }
        }
    }
}
