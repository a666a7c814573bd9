/*
 * Sits in front of a swappable inner cache and forwards reads and removals to whichever cache is
 * current. When configuration enables local caching, a rebuild request swaps in the empty
 * not-ready cache and raises RebuildCacheCall so a subscriber can start the rebuild; otherwise it
 * swaps in the empty ready cache. InitiateIndexOnCache builds a new IndexedLocalFilesCache from
 * the given store and installs it only when indexing succeeds, so a failed index leaves the
 * previous cache in place. The configuration flag is read again on each call.
 */
using System;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;


namespace Ralsalia.Common
{
    /// <summary>
    /// Carries the requestLightScan flag from RequestCacheRebuild to the RebuildCacheCall handlers.
    /// </summary>
    public class RebuildCacheArgs : EventArgs
    {
        public RebuildCacheArgs(bool requestLightScan)
        {
            NeedToStartLightScan = requestLightScan;
        }

        public bool NeedToStartLightScan { get; private set; }
    }


    public class ReceptiveLocalFilesCache : IIndexedLocalFilesCache
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ReceptiveLocalFilesCache));
        /// <summary>
        /// Shared fallbacks that underlyingCache is reset to: the ready one for a null initial
        /// cache or when caching is disabled, and the not-ready one while a rebuild is pending.
        /// </summary>
        private static readonly IIndexedLocalFilesCache EmptyReadyCache = new EmptyIndexedLocalFilesCache(EmptyLocalFilesCache.Ready);
        private static readonly IIndexedLocalFilesCache EmptyNotReadyCache = new EmptyIndexedLocalFilesCache(EmptyLocalFilesCache.NotReady);

        /// <summary>
        /// Replaced by RequestCacheRebuild and InitiateIndexOnCache; every forwarding call goes to
        /// whatever this holds at that moment.
        /// </summary>
        private IIndexedLocalFilesCache underlyingCache;

        public event EventHandler<RebuildCacheArgs> RebuildCacheCall;

        public ReceptiveLocalFilesCache(IIndexedLocalFilesCache initialCache)
        {
            // A null initial cache becomes the empty ready cache, so forwarding calls never reach
            // null.
            underlyingCache = initialCache ?? EmptyReadyCache;
        }

        #region ILocalFilesCache Members

        public bool IsInCache(Signature signature)
        {
            return underlyingCache.IsInCache(signature);
        }

        public bool CacheReady
        {
            get { return underlyingCache.CacheReady; }
        }

        public IFileStream OpenFileRead(Signature signature)
        {
            return underlyingCache.OpenFileRead(signature);
        }

        public void RemoveFileFromCache(Signature signature)
        {
            underlyingCache.RemoveFileFromCache(signature);
        }

        public void RequestCacheRebuild(bool requestLightScan)
        {
            if (LocalCachingEnabled())
            {
                logger.DebugFormat("Vss-based cache rebuild requested");
                // The old content is dropped before the event fires, so lookups stop reaching it
                // before any handler runs.
                underlyingCache = EmptyNotReadyCache;
                // With no subscriber the event is skipped, and the cache stays on the empty
                // fallback.
                if (RebuildCacheCall != null)
                {
                    RebuildCacheCall(this, new RebuildCacheArgs(requestLightScan));
                }
            }
            else
            {
                underlyingCache = EmptyReadyCache;
            }
        }

        private static bool LocalCachingEnabled()
        {
            // A missing setting counts as enabled.
            return ConfigEnvironment.GetConfigBool("branchReflectorsUseLocalFiles", true);
        }

        #endregion

        #region ILocalFilesCacheIndexer Members

        public bool InitiateIndexOnCache(ILocalStore newCacheSource)
        {
            if (LocalCachingEnabled())
            {
                logger.TraceFormat("Vss-based cache indexing started");
                IIndexedLocalFilesCache newCache = new IndexedLocalFilesCache();
                // Indexing runs on a separate new instance, so the current cache keeps answering
                // while it works, and it is replaced only if result is true.
                bool result = newCache.InitiateIndexOnCache(newCacheSource);

                if (result)
                {
                    underlyingCache = newCache;
                }

                logger.DebugFormat("Vss-based cache indexing completed with Success={0}", result);
                return result;
            }

            // With caching disabled, returns false without touching the current cache or the
            // store.
            return false;
        }

        #endregion
    }
}
