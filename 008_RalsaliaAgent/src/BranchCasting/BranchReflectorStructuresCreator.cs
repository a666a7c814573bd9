/*
 * Builds the branch reflector's cache stack and file downloader from the agent's file system,
 * manifest store, throttled stream creator and local files cache. CreateCache makes a two-level
 * cache: level one is a size-limited file cache on a throttled, mounted sub-tree of the agent file
 * system, and level two is built on vssBasedCacheSource. The cache it returns is meant to be
 * passed into CreateFileDownloader, which pairs it with the manifest store.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Time;

namespace Ralsalia.Agent.BranchCasting
{
	public class BranchReflectorStructuresCreator : IBranchReflectorStructuresCreator
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(BranchReflectorStructuresCreator));

		private readonly IFileSystem agentFileSystem;
		private readonly IBranchReflectorManifestStore manifestStore;
		private readonly IThrottledStreamCreator throttledStreamCreator;
		private readonly ILocalFilesCache vssBasedCacheSource;

		public BranchReflectorStructuresCreator(IFileSystem agentFileSystem, IBranchReflectorManifestStore manifestStore, IThrottledStreamCreator throttledStreamCreator, ILocalFilesCache vssBasedCacheSource)
		{
			this.agentFileSystem = agentFileSystem;
			this.manifestStore = manifestStore;
			this.throttledStreamCreator = throttledStreamCreator;
			this.vssBasedCacheSource = vssBasedCacheSource;
		}

		public IBranchReflectorCache CreateCache(Action<Exception> callbackOnFailure)
		{
			// The level-one cache is wrapped so that callbackOnFailure is handed to it alongside
			// the real cache; level two gets no such wrapper.
			IBranchReflectorCache levelOne = new BranchReflectorCacheAccessWrapper(CreateBranchReflectorLevelOneCache(agentFileSystem, throttledStreamCreator), callbackOnFailure);
			IBranchReflectorCache levelTwo = CreateBranchReflectorLevelTwoCache(vssBasedCacheSource);
			return new BranchReflectorTwoLevelCache(levelOne, levelTwo);
		}

		public IBranchReflectorFileDownloader CreateFileDownloader(IBranchReflectorCache brCache)
		{
			// The downloader is wrapped in InactiveAgentDownloadBlocker with a fresh Scheduler and
			// a 600000 ms span, which is 10 minutes.
			return new InactiveAgentDownloadBlocker(new BranchReflectorFileDownloader(manifestStore, brCache), new Scheduler(), TimeSpan.FromMilliseconds(600000.0));
		}

		private static IBranchReflectorCache CreateBranchReflectorLevelTwoCache(ILocalFilesCache vssBasedCacheSource)
		{
			return new BranchReflectorVssBasedCache(vssBasedCacheSource);
		}

		private static IBranchReflectorCache CreateBranchReflectorLevelOneCache(IFileSystem fileSystem, IThrottledStreamCreator throttledStreamCreator)
		{
			try
			{
				// The cache only sees paths under "BranchReflector\\FileCache" of the agent file
				// system, and its streams go through the throttled stream creator.
				IFileSystem cacheFileSystem = new ThrottledFileSystem(new MountedFileSystem(fileSystem, "BranchReflector\\FileCache"), throttledStreamCreator);
				long cacheSizeGB = ConfigEnvironment.GetConfigNumericLong("branchReflectorCacheSize", 20L);
				// The config value is in gigabytes and is multiplied by 1073741824 bytes per GB:
				// with the default of 20, the limit is 21474836480 bytes.
				return new BranchReflectorCache(cacheFileSystem, cacheSizeGB * 1073741824);
			}
			catch (Exception ex)
			{
				logger.Warn("Error initializing BranchReflectorCache", ex);
				return new EmptyBranchReflectorCache();
			}
		}
	}
}
