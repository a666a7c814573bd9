/*
 * Shared agent environment that owns the branch reflector and the peer cache agent manager and
 * keeps them in step with configuration. The constructor builds the reflector from a manifest
 * store and a structures creator, applies the current settings to start or stop it, then picks a
 * peer cache agent manager. ReloadConfig reruns the same logic against the previous configuration,
 * which may move the reflector cache to another drive. Whenever the reflector starts or stops, the
 * peer cache agent manager is shut down and rebuilt, because which manager is chosen depends on
 * whether the reflector is active. Subclasses supply connectors, execution controllers, peer cache
 * agents and the proxy context id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Ralsalia.Agent.BranchCasting;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.Throttling;

namespace Ralsalia.Agent
{
    /// <summary>
    /// The BaseAgentEnvironment is the base class for all agent environments, it contains all the
    // common functionality that we do not want to duplicate between the Real and Mock environs.
    /// </summary>
    public abstract class BaseAgentEnvironment : IAgentEnvironment
    {
        /// <summary>
        /// Serialises starting and stopping the reflector together with swapping the peer cache
        /// agent manager.
        /// </summary>
        private readonly object lockBranchReflectorEnabler = new object();
        private readonly INetEnvironment netEnvironment;
        protected readonly IBranchReflectorConfigurator brConfigurator;
        protected IThrottledStreamCreator throttledStreamCreator;
        protected ILocalFilesCache vssCacheSource;
        private ILogger logger = LogFactory.GetLogger(typeof(BaseAgentEnvironment));

        public IFileSystem AgentFileSystem { get; set; }
        public IAgentCreator AgentCreator { get; private set; }
        public IBranchReflector BranchReflector { get; set; }
        public IPeerCacheAgentManager PeerCacheAgentManager { get; set; }
        public IPeerCacheUtils PeerCacheUtils { get; set; }
        public INetEnvironment NetEnvironment { get { return netEnvironment; } }
        public INetShaper NetShaper { get; set; }
        public IThreadSevices ThreadServices { get; set; }
        public IEventReporter EventReporter { get; private set; }

        /// <summary>
        /// The fields InitBranchReflector reads (event reporter, file system, network environment,
        /// cache source, throttled stream creator) are assigned first. The peer cache agent manager
        /// is created after the reflector because choosing it reads BranchReflector.Cache.
        /// </summary>
        protected BaseAgentEnvironment(INetEnvironment netEnvironment, IFileSystem agentFileSystem,
            IAgentCreator agentCreator, IBranchReflectorConfigurator brConfigurator,
            ILocalFilesCache vssCacheSource, IThrottledStreamCreator throttledStreamCreator,
            IEventReporter eventReporter)
        {
            this.netEnvironment = netEnvironment;
            this.brConfigurator = brConfigurator;
            this.vssCacheSource = vssCacheSource;
            this.throttledStreamCreator = throttledStreamCreator;
            EventReporter = eventReporter;
            AgentFileSystem = agentFileSystem;
            AgentCreator = agentCreator;
            InitBranchReflector();
            PeerCacheAgentManager = CreatePeerCacheAgentManager();
            PeerCacheUtils = new PeerCacheUtils();
        }

        /// <summary>
        /// Passes true, so on reload a reflector that ends up disabled has its cache cleared,
        /// unlike at start-up.
        /// </summary>
        public virtual void ReloadConfig(ServerConfiguration oldConfig)
        {
            ReinitBranchReflector(true, oldConfig);
        }

        public virtual string GetLocalAdSite()
        {
            return NetUtils.GetLocalAdSite();
        }

        public virtual AddressItem[] GetLocalAddresses()
        {
            return ToAddressItems(NetUtils.GetLocalAddresses());
        }

        /// <summary>
        /// Matches the socket's IP address text against each local address; the endpoint must be an
        /// IPEndPoint, and null comes back when no local address matches.
        /// </summary>
        public virtual AddressItem GetCurrentAddress(EndPoint socket)
        {
            return GetLocalAddresses().FirstOrDefault(
                (localAddress) => localAddress.Address.Equals(((IPEndPoint) socket).Address.ToString()));
        }

        /// <summary>
        /// The chunk store sees only cacheFolder, mounted inside the agent file system.
        /// </summary>
        public IChunkStoreCache CreateChunkStoreCache(string cacheFolder)
        {
            return new ChunkStoreCache(new MountedFileSystem(AgentFileSystem, cacheFolder), NetEnvironment);
        }

        public IBranchReflectorSubtransactionKeeper CreateBranchReflectorSubtransactionKeeper()
        {
            return new BranchReflectorSubtransactionKeeper(GetProxyContextId());
        }

        /// <summary>
        /// Active means enabled and not paused. When active, a changed cache drive is handled
        /// first, then the reflector starts if it is not running. When inactive, the reflector
        /// stops and the method returns without touching the cache size.
        /// </summary>
        protected void ReinitBranchReflector(bool clearCacheOnStartUp, ServerConfiguration oldConfig)
        {
            if (IsBranchReflectorActive())
            {
                if (oldConfig != null)
                {
                    HandleBranchReflectorCacheChange(oldConfig);
                }
                StartInactiveReflector();
            }
            else
            {
                StopActiveReflector(clearCacheOnStartUp);
                return;
            }

            var brCacheSize = ConfigEnvironment.GetConfigNumericLong("branchReflectorCacheSize", 20L);
            // The size is configured in gigabytes: the default 20 gives 20 * 0x40000000 =
            // 21474836480 bytes.
            BranchReflector.Cache.MaxSize = brCacheSize * 0x40000000; //GB
        }

        private void HandleBranchReflectorCacheChange(ServerConfiguration oldConfig)
        {
            if (!brConfigurator.ShouldChangeCacheDrive(oldConfig))
            {
                return;
            }
            StopBranchReflectorAndClearOldCache(oldConfig);
        }

        /// <summary>
        /// Order: stop the reflector with cache clearing, clear the reflector directory on the new
        /// drive, create the new location, remove the directory on the old drive, then move the
        /// cache. A null new drive is logged as "default".
        /// </summary>
        private void StopBranchReflectorAndClearOldCache(ServerConfiguration oldConfig)
        {
            var newConfigBranchReflectorCacheDrive = ConfigEnvironment.GetConfigString("branchReflectorCacheDrive", null);
            logger.InfoFormat("Changing branch reflector cache location to drive: '{0}'", newConfigBranchReflectorCacheDrive ?? "default");
            var oldConfigBranchReflectorCacheDrive = oldConfig.GetConfigString("branchReflectorCacheDrive");
            StopActiveReflector(true);
            brConfigurator.RemoveBranchReflectorDir(newConfigBranchReflectorCacheDrive, false);
            brConfigurator.CreateNewCacheLocation(newConfigBranchReflectorCacheDrive);
            brConfigurator.RemoveBranchReflectorDir(oldConfigBranchReflectorCacheDrive, true);
            brConfigurator.MoveToNewCacheLocation();
        }

        /// <summary>
        /// Defaults are a probe period of 5000 with throttling enabled; NetShaper must already be
        /// set.
        /// </summary>
        public void ReinitNetShaper()
        {
            var shaperPeriod = ConfigEnvironment.GetConfigNumericLong("netThrottlingProbePeriod",
                                                                      5000L);
            var shaperEnabled = ConfigEnvironment.GetConfigBool("netThrottlingEnabled",
                                                                true);

            NetShaper.ProbePeriod = shaperPeriod;
            NetShaper.Enabled = shaperEnabled;
        }

        private bool IsBranchReflectorActive()
        {
            return brConfigurator.BranchReflectorEnabled && !brConfigurator.BranchReflectorPaused;
        }

        /// <summary>
        /// Three cases: with useBranchPeers off it returns an empty agent; with it on and the
        /// reflector active, a loopback agent over the reflector cache; with it on and the
        /// reflector inactive, a full PeerCacheAgentManager over this environment.
        /// </summary>
        private IPeerCacheAgentManager CreatePeerCacheAgentManager()
        {
            var useBranchPeers = ConfigEnvironment.GetConfigBool("useBranchPeers", false);
            if (!useBranchPeers)
            {
                return new EmptyPeerCacheAgent();
            }
            if (IsBranchReflectorActive())
            {
                return new ReflectorLoopbackAgent(BranchReflector.Cache);
            }
            return new PeerCacheAgentManager(this);
        }

        /// <summary>
        /// The Active check makes repeated calls harmless, and the manager is rebuilt only on an
        /// actual start.
        /// </summary>
        private void StartInactiveReflector()
        {
            lock (lockBranchReflectorEnabler)
            {
                if (!BranchReflector.Active)
                {
                    BranchReflector.Startup();
                    ReinitPeerCacheAgentManager();
                }
            }
        }

        /// <summary>
        /// The cache is cleared only when the reflector is disabled, not merely paused, and the
        /// caller asks for it; at start-up the flag is false, so nothing is cleared then.
        /// </summary>
        private void StopActiveReflector(bool clearCacheOnStartUp)
        {
            lock (lockBranchReflectorEnabler)
            {
                if (BranchReflector.Active)
                {
                    BranchReflector.Shutdown();
                    ReinitPeerCacheAgentManager();
                }
                if (!brConfigurator.BranchReflectorEnabled)
                {
                    // if not active via "pause" config option then it will clear for next run 
                    if (clearCacheOnStartUp)
                    {
                        BranchReflector.Cache.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// The null check covers the first rebuild, which can happen inside the constructor before
        /// PeerCacheAgentManager has been assigned.
        /// </summary>
        private void ReinitPeerCacheAgentManager()
        {
            if (PeerCacheAgentManager != null)
            {
                PeerCacheAgentManager.Shutdown();
            }
            PeerCacheAgentManager = CreatePeerCacheAgentManager();
        }

        /// <summary>
        /// Every local address is reported as accepting connections, with its mask text as the
        /// subnet.
        /// </summary>
        private static AddressItem[] ToAddressItems(IEnumerable<UnicastIPAddressInformation> uips)
        {
            var result = new List<AddressItem>();
            foreach (var uip in uips)
            {
                var item = new AddressItem
                {
                    Address = uip.Address.ToString(),
                    Subnet = uip.IPv4Mask.ToString(),
                    AcceptsConnections = true
                };
                result.Add(item);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Passes no old config, so no cache drive change is attempted at start-up.
        /// </summary>
        private void InitBranchReflector()
        {
            BranchReflector = CreateReflector(AgentFileSystem, NetEnvironment, vssCacheSource);
            ReinitBranchReflector(false, null);
        }

        /// <summary>
        /// The logic compares the old configuration with the current one. Both starting and
        /// stopping the serving of local files request a rebuild with requestLightScan false, and
        /// any other transition leaves the cache alone.
        /// </summary>
        protected void RebuildLocalCacheIfNeeded(ServerConfiguration oldConfig)
        {
            var logic = new BranchReflectorLocalCacheUsageLogic(oldConfig, !vssCacheSource.CacheReady);
            logger.Debug(logic.ToString());

            if (logic.IsStartingToUseLocalCache())
            {
                logger.DebugFormat("BR will serve local files - requesting cache rebuild");
                vssCacheSource.RequestCacheRebuild(false);
            }
            else if (logic.IsStoppingToUseLocalCache())
            {
                logger.DebugFormat("BR is available but will not serve local files - requesting cache rebuild");
                vssCacheSource.RequestCacheRebuild(false);
            }
        }

        private IBranchReflector CreateReflector(IFileSystem fileSystem, INetEnvironment netEnvironment, ILocalFilesCache vssBasedCacheSource)
        {
            var manifestStore = CreateBranchReflectorManifestStore(fileSystem);
            var structuresCreator = GetStructuresCreator(vssBasedCacheSource, manifestStore);
            return new BranchReflectorServer(netEnvironment, structuresCreator, EventReporter);
        }

        protected BranchReflectorStructuresCreator GetStructuresCreator(ILocalFilesCache vssBasedCacheSource, IBranchReflectorManifestStore manifestStore)
        {
            return new BranchReflectorStructuresCreator(AgentFileSystem, manifestStore, throttledStreamCreator, vssBasedCacheSource);
        }

        /// <summary>
        /// Manifests live under BranchReflector\ManifestCache relative to the agent file system
        /// root.
        /// </summary>
        private static IBranchReflectorManifestStore CreateBranchReflectorManifestStore(IFileSystem fileSystem)
        {
            const string brManifestsInnerFolderPath = @"BranchReflector\ManifestCache";
            var manifestCacheFileSystem = new MountedFileSystem(fileSystem, brManifestsInnerFolderPath);
            return new BranchReflectorManifestStore(manifestCacheFileSystem);
        }

        public abstract IConnector CreateNetworkConnector(string host);

        public abstract IExecutionController CreateExecutionController();

        public abstract IPeerCacheAgent CreatePeerCacheAgent(string address);

        /// <summary>
        /// Used as the id for every subtransaction keeper created here.
        /// </summary>
        protected abstract long GetProxyContextId();

    }
}
