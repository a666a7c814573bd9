/*
 * Keeps parsed manifest accessors in a size-bounded LRU cache keyed by manifest signature, so
 * repeated browsing of the same archive does not re-read its manifest. FetchManifest first asks
 * the caching utils for the signature alone and looks it up. On a miss it reads the raw manifest,
 * wraps it in a CompactExplorerManifestAccessor and stores it. Each entry is charged against a
 * byte budget by the size the accessor reports, and the budget is given in megabytes.
 */
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Management.Explorer.CvdExplorer;
using Ralsalia.Server.Common.Management.Server.Server;

namespace Ralsalia.Management.Explorer.Cache
{
	public class CachingManifestFetcher : ICachingManifestFetcher
	{
		public const uint DefaultMaxSizeInMBs = 500;
		
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(CachingManifestFetcher));

		private readonly IManifestCachingUtils manifestCachingUtils;

		private readonly SimpleLruCache<Signature, IExplorerManifestAccessor> manifestLruCache;

		public CachingManifestFetcher(IManifestCachingUtils manifestCachingUtils, uint maxSizeInMBs)
		{
			this.manifestCachingUtils = manifestCachingUtils;
			// The megabyte limit becomes a byte limit, so the default 500 gives 500 * 1024 * 1024
			// = 524,288,000. The product is computed in uint, so a limit of 4096 MB or more wraps
			// around.
			manifestLruCache = new SimpleLruCache<Signature, IExplorerManifestAccessor>(maxSizeInMBs * 1024 * 1024, CounterNames.ExplorerManifestLruCacheSize);
		}

		public IExplorerManifestAccessor FetchManifest(IFileOpener fileSystem)
		{
			Signature manifestSignature = manifestCachingUtils.GetManifestSignature(fileSystem);

			// A null result means a miss. The entry is then built and added, so the next call with
			// the same signature is a hit.
			IExplorerManifestAccessor explorerManifestAccessor = Get(manifestSignature);

			if (explorerManifestAccessor == null)
			{
				explorerManifestAccessor = CreateManifestAccessor(fileSystem);
				Add(explorerManifestAccessor);
			}

			return explorerManifestAccessor;
		}

		private IExplorerManifestAccessor CreateManifestAccessor(IFileOpener fileSystem)
		{
			var manifestBuffer = manifestCachingUtils.ReadManifestRaw(fileSystem);
			return new CompactExplorerManifestAccessor(manifestBuffer);
		}

		private IExplorerManifestAccessor Get(Signature signature)
		{
			var manifestAccessor = manifestLruCache.Get(signature);

			if (manifestAccessor == null)
			{
				logger.TraceFormat("Manifest with signature {0} was not found in the cache", signature);
			}
			else
			{
				logger.TraceFormat("Manifest with signature {0} was found in the cache", signature);
			}

			return manifestAccessor;
		}

		private void Add(IExplorerManifestAccessor manifestAccessor)
		{
			// The cache key comes from the parsed accessor itself rather than from the signature
			// computed in FetchManifest.
			var signature = manifestAccessor.ManifestSignature;
			var size = manifestAccessor.ManifestSize;

			logger.TraceFormat("Adding manifest with signature {0} and size {1} to the cache", signature, size);

			// The manifest size, cast to uint, is the weight this entry counts against the byte
			// budget.
			manifestLruCache.Add(signature, manifestAccessor, (uint)size);
		}
	}
}
