/*
 * Exposes files from an ILocalFilesCache as a read-only branch reflector cache. It has no size
 * limit, nothing to load or clear, and refuses AddFile. OpenFileRead checks readiness and
 * membership, then opens the file and wraps it with a callback that removes its entry. It tracks
 * the wrapped stream in the base class's active streams and returns it as a CacheReader. Failures
 * return null and, depending on the kind, request a rebuild or drop the entry.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Agent.BranchCasting
{
    public class BranchReflectorVssBasedCache : BranchReflectorCacheBase
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BranchReflectorVssBasedCache));

        private readonly ILocalFilesCache vssBasedCache;

        public BranchReflectorVssBasedCache(ILocalFilesCache vssBasedCache)
        {
            this.vssBasedCache = vssBasedCache;
        }

        /// <summary>
        /// Reports no limit and ignores assignments.
        /// </summary>
        public override long MaxSize { get { return long.MaxValue; } set { } }

        public override bool IsInCache(Signature signature)
        {
            if (!CacheReady)
            {
                return false;
            }
            return vssBasedCache.IsInCache(signature);
        }

        public override bool CacheReady { get { return vssBasedCache.CacheReady; } }

        public override void Load()
        {
            
        }

        public override void Clear()
        {
        }

        /// <summary>
        /// Outcomes: not ready or not indexed gives null with no rebuild, and a null stream from
        /// the source requests a rebuild with true. Snapshot or IO exceptions are logged and
        /// request a rebuild with false. Any other exception removes the entry and returns null
        /// without a rebuild.
        /// </summary>
        public override IFileStream OpenFileRead(Signature signature)
        {
            if (!CacheReady)
            {
                return null;
            }
            try
            {
                if (!IsInCache(signature))
                {
                    return null;
                }
                var stream = vssBasedCache.OpenFileRead(signature);
                if (stream == null)
                {
                    return HandleErrorOnFileOpen(true);
                }
                logger.TraceFormat("File {0} opened from VSS", signature);

                // The stream is added under the same lock Unload takes, so Unload either sees it
                // or runs before it is added.
                lock (unifiedLock)
                {
                    // The wrapping stream is given a callback that removes this signature's entry
                    // from the source index.
                    var decoratedStream = new VssErrorHandlingFileStream(stream.Path, stream, signature, () => RemoveFileFromCache(signature));
                    var readerPath = decoratedStream.Path;
                    activeStreams.Add(decoratedStream);
                    return new CacheReader(this, readerPath, decoratedStream);
                }
            }
            catch (VssSnapshotException e)
            {
                logger.Debug(string.Format("Unable to open file {0} from VSS", signature), e);
            }
            catch (System.IO.IOException e)
            {
                logger.Debug(string.Format("Unable to open file {0} from VSS", signature), e);
            }
            catch (Exception e)
            {
                logger.Debug(string.Format("Unexpected exception on open file {0} from VSS. Removing from cache's index", signature), e);
                RemoveFileFromCache(signature);
                return null;
            }
            return HandleErrorOnFileOpen(false);
        }

        private IFileStream HandleErrorOnFileOpen(bool requestRescan)
        {
            RequestCacheRebuild(requestRescan);
            return null;
        }

        /// <summary>
        /// Used both by the exception path of OpenFileRead and by the stream wrapper's callback.
        /// </summary>
        public override void RemoveFileFromCache(Signature signature)
        {
            logger.DebugFormat("Cache entry with data signature: {0} didn't pass [signature] validation check and will be removed from the cache", 
                signature);
            vssBasedCache.RemoveFileFromCache(signature);
        }

        public override IBranchReflectorCacheWriter AddFile(string originalPath)
        {
            throw new NotSupportedException();
        }

        public override void RequestCacheRebuild(bool requestLightScan)
        {
            vssBasedCache.RequestCacheRebuild(requestLightScan);
        }
    }
}
