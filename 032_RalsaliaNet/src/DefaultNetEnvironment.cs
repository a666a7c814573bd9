#region

using System;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Randomness;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Time;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.Signatures;
using Ralsalia.Net.Throttling;
using Ralsalia.Net.Transport;

#endregion

namespace Ralsalia.Net
{
    public class DefaultNetEnvironment : INetEnvironment, IOnCentralizedConfigRefreshable
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(DefaultNetEnvironment));
        private const int MajorProtocolVersion = 3;
        private const int MinorProtocolVersion = 200;
        private const int BuildProtocolVersion = 21;
        private const int RevisionProtocolVersion = 3;

        private readonly StatelessFileInfoCache fileInfoCache;
        private readonly StatelessHashEnumerator hashEnumerator;
        private readonly IScheduler scheduler;
        private readonly IAuthenTokenStore authenTokenStore;
        private readonly IGatewayCache gatewayCache;
        private readonly ProtocolVersion currentVersion = new ProtocolVersion(MajorProtocolVersion, MinorProtocolVersion,
            BuildProtocolVersion, RevisionProtocolVersion);

        public DefaultNetEnvironment()
        {
            fileInfoCache = new StatelessFileInfoCache();
            // The enumerator keeps this environment and later calls its splitter factories, so
            // overrides in subclasses decide how it splits.
            hashEnumerator = new StatelessHashEnumerator(this);
            scheduler = new Scheduler();
            authenTokenStore = new DefaultAuthenTokenStore();
            gatewayCache = new GatewayCache();
            // Logs the built-in version, not any override that CurrentProtocolVersion may return.
            logger.InfoFormat("Protocol version is {0}", currentVersion);
        }

        public virtual IFileInfoCache FileInfoCache
        {
            get { return fileInfoCache; }
        }

        public virtual IChunkHashEnumeratorCache ChunkHashEnumeratorCache
        {
            get { return hashEnumerator; }
        }

        public virtual IBlockHashEnumeratorCache BlockHashEnumeratorCache
        {
            get { return new DummyBlockHashEnumeratorCache(); }
        }

        public virtual IChunkSplitter CreateChunkSplitter()
        {
            return new ChunkSplitter();
        }

        public virtual IBlockSplitter CreateBlockSplitter()
        {
            return new DummyBlockSplitter();
        }

        public virtual IStatefulChunkSplitter CreateStatefulChunkSplitter()
        {
            return new StatefulChunkSplitter();
        }

        public virtual IStatefulBlockSplitter CreateStatefulBlockSplitter()
        {
            return new DummyStatefulBlockSplitter();
        }

        public virtual IAuthenTokenStore AuthenTokenStore
        {
            get { return authenTokenStore; }
        }

        public virtual IGatewayCache GatewayCache
        {
            get { return gatewayCache; }
        }

        public virtual INegativeTable CreateNegativeTable()
        {
            return new NegativeTable(23);
        }

        public virtual LruGroups CreateLruGroups(int groupBits, long cacheSize)
        {
            return new LruGroups(groupBits, cacheSize);
        }

        public virtual IChunkStoreCacheResourcePool<ChunkStoreCacheContainer> CreateChunkStoreCacheStreamPool(int groupBits)
        {
            return new ChunkStoreCacheResourcePool<ChunkStoreCacheContainer>(groupBits);
        }

        public virtual ILockTable CreateLockTable(int groupBits)
        {
            return new LockTable(groupBits);
        }

        public virtual IProtocolNegotiator CreateProtocolNegotiator()
        {
            // Reads CurrentProtocolVersion at creation, so a config override applies, and gives
            // each negotiator its own new Scheduler rather than the shared one.
            return new ProtocolNegotiator(CurrentProtocolVersion, new Scheduler());
        }

        public virtual IGatewayAuthenticationClientHandler CreateGatewayAuthenticator()
        {
            return GatewayAuthenticationClientHandler.createGatewayAuthenticator(AuthenTokenStore);
        }

        /// <summary>
        /// No signing by default: the same stream comes back; AgentNetEnvironment overrides this.
        /// </summary>
        public virtual IFileStream CreateSignedFileStream(IFileStream stream)
        {
            return stream;
        }

        public virtual bool ShouldCreateDiffFile(TransferStreamInfo info, bool hasPreviousVersion)
        {
            return false;
        }

        public virtual bool UseHashCache
        {
            get { return false; }
        }

        public virtual ProtocolVersion CurrentProtocolVersion
        {
            get
            {
                int overrideProtocolVersion = ConfigEnvironment.GetConfigNumericInt("dynamicProtocolVersion", 0);
                // The config value is read on each access, so a change takes effect on the next
                // read; the default 0 selects the built-in version, and any other value is decoded
                // by ProtocolVersion.FromInt.
                return overrideProtocolVersion != 0 ? ProtocolVersion.FromInt(overrideProtocolVersion) : currentVersion;
            }
        }

        public virtual IMemoryCounter MemoryCounter
        {
            get { return new FakeMemoryCounter(); }
        }

        public virtual IPartialDiffCreator PartialDiffCreator
        {
            get { return new EmptyPartialDiffCreator(); }
        }

        public virtual ILinkRateLimiter LinkRateLimiter
        {
            get { return new DummyLinkRateLimiter(); }
        }

        public virtual IScheduler Scheduler
        {
            get { return scheduler; }
        }

        public virtual IRandomGenerator RandomGenerator
        {
            get { return new RandomGenerator(); }
        }

        public virtual IUploadPartialSuccessLogic PartialSuccessLogic
        {
            get { return new UploadPartialSuccessLogic(); }
        }

        public virtual void SaveFileInfoCache()
        {
            // Always throws InvalidOperationException; only environments with a persistent file
            // info cache override it.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Left empty, so a configuration refresh changes nothing here; CurrentProtocolVersion
        /// picks up config on its own at each read.
        /// </summary>
        public virtual void OnConfigurationRefresh(object sender, EventArgs e)
        {
        }
    }
}
