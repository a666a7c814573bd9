/*
 * Wraps an LRU cache of metadata keyed by signature and counts every lookup as a hit or a miss in
 * the shared statistics. Both Add overloads store an entry only under the signature computed from
 * the metadata itself, so each key added here matches its content.
 */
using System;
using System.Diagnostics;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Common.Stat.Measurable;

namespace Ralsalia.Common
{
    /// <summary>
    /// Describes a cache for meta data structures (files, directories or volumes).
    /// </summary>
    [DebuggerStepThrough]
    [Measurable]
    public class MetaDataInMemoryCache: IMetaDataCache, IMetaDataCacheWriter
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (MetaDataInMemoryCache));
        private static readonly StatManager<CounterNames> statManager = StatManager<CounterNames>.Instance;
        private readonly ISimpleLruCache<Signature, MetaData> lruCache;

        public MetaDataInMemoryCache(ISimpleLruCache<Signature, MetaData> lruCache)
        {
            this.lruCache = lruCache;
        }

        /// <summary>
        /// A null from the LRU cache counts as a miss and is returned to the caller unchanged.
        /// </summary>
        public MetaData Get(Signature signature)
        {
            MetaData result = lruCache.Get(signature);
            if (result != null)
            {
                statManager.Increment(CounterNames.MetaDataCacheHits);
            }
            else
            {
                statManager.Increment(CounterNames.MetaDataCacheMisses);
            }
            return result;
        }

        public bool Add(Signature signature, MetaData metaData)
        {
            // Recomputes the signature so that metadata not matching the supplied key is rejected:
            // the call logs both signatures and returns false without touching the cache.
            Signature signatureToCheck = SignatureCalc.CalculateSignature(metaData);
            if (signatureToCheck.Equals(signature))
            {
                // The result of the LRU cache's Add is returned unchanged.
                return lruCache.Add(signature, metaData, 1);
            }
            else
            {
                logger.WarnFormat("Tried to insert invalid metadata to metadata cache. Expected={0}, Actual={1}", signature, signatureToCheck);
                return false;
            }
        }

        public bool Add(MetaData metaData)
        {
            Signature signature = SignatureCalc.CalculateSignature(metaData);
            return lruCache.Add(signature, metaData, 1);
        }

        /// <summary>
        /// Does nothing; the LRU cache was supplied by the caller and is left as it is.
        /// </summary>
        public void Close()
        {
        }
    }
}
