/*
 * Keeps one scheduled task per process that drives a NewActiveDirectoryCache, letting it sync only
 * on the management node chosen as owner by configuration. Timer ticks call Run, which does
 * nothing until Start has created the cache, and then hands it the server environment before each
 * sync. A centralized config refresh with a changed sync OU restarts the cache through Stop and
 * Start, and each of these first checks IsMasterManagement. The shared Instance field means later
 * GetInstance calls reuse the first environment given.
 */
using System;
using System.Linq;
using Management.RvmServer;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.Environments;
using Environment = System.Environment;

namespace Management.RvmServer
{
	public class ActiveDirectoryCachingThread : SafeRecursiveTask, IOnCentralizedConfigRefreshable
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof (ActiveDirectoryCachingThread));
		
		private NewActiveDirectoryCache adc;
		private readonly IServerCommonEnvironment env;
        private string previousOu;

        private static ActiveDirectoryCachingThread Instance;
        /// <summary>
        /// Returns the stored Instance if there is one, so the argument is only used on the first
        /// call.
        /// </summary>
        public static ActiveDirectoryCachingThread GetInstance(IServerCommonEnvironment serverCommonEnvironment)
        {
			var instance = Instance ?? new ActiveDirectoryCachingThread(serverCommonEnvironment);
	        Instance = instance;
	        return instance;
        }

	    private ActiveDirectoryCachingThread(IServerCommonEnvironment serverCommonEnvironment)
			: base(serverCommonEnvironment.Scheduler, "activeDirectoryCachingPeriod", 900000L)
		{
			env = serverCommonEnvironment;
            // Registering here means OnConfigurationRefresh can fire before Start, so the refresh
            // handler must cope with the cache not yet existing.
            env.CentralizedConfigRefreshNotifier.RegisterHandler(this);
			Schedule();
		}

        private void Schedule()
		{
            timer = base.Scheduler.Schedule(Run, "ActiveDirectoryCachingThread");
		}

		/// <summary>
		/// The null check covers ticks that come before Start; the environment is set on every tick
		/// because the cache has no other way to get its storage.
		/// </summary>
		private void Run(ITimer t)
		{
		    if (adc == null)
			    return;
		    adc.SetServerEnvironment(env);
			if(!IsMasterManagement())
				return;
			adc.Run();
		}

		public override void Stop()
		{
			if(!IsMasterManagement())
				return;
			base.Stop();
			adc.Stop();
            timer.Dispose();
		}

		public override void Start()
		{
			if(!IsMasterManagement())
				return;
            adc = new NewActiveDirectoryCache();
			adc.Start();
			Schedule();
			base.Start();
		}

		/// <summary>
		/// Stop runs first so the old cache's run flag and cookies are cleared before Start builds
		/// a new one.
		/// </summary>
		public void RestartIfIsMaster(string ou)
		{
			if (!IsMasterManagement())
				return;
			Stop();
            Ou = ou;
			Start();
		}

        public string Ou
        {
            get { return adc.Ou; }
            set
            {
            	adc.Ou = value;
            }
        }

		protected virtual bool IsMasterManagement()
		{
			try
			{
				var localNode = GetLocalServerNode();
				if (localNode == null)
				{
					logger.ErrorFormat("Failed to find local management in ActiveDirectoryCachingThread called {0}", Environment.MachineName);
					return false;
				}

				// The default is the local node's own ID, so when the setting is missing every
				// management node counts itself as owner.
				var ownerNode = ConfigEnvironment.GetConfigNumericInt("activeDirectorySyncOuOwnerMgmtServer", localNode.ID);
				return ownerNode == localNode.ID;
			}
			catch (Exception ex)
			{
				logger.ErrorFormat("Failed to check if current node {0} is the master ActiveDirectoryCachingThread owner, ex: {1}",
					Environment.MachineName, ex);
				return false;
			}
		}

	    protected virtual ServerNode GetLocalServerNode()
	    {
		    var nodes = env.Storage.RunQuery(s => env.CommonStorageOperations.GetServerNodeList(s));
		    var hostName = Environment.MachineName;
		    // The host name is compared without case against the Server field of management nodes
		    // only; no match yields null.
		    return nodes.FirstOrDefault(s => s.Management && hostName.Equals(s.Server, StringComparison.OrdinalIgnoreCase));
	    }

	    public void OnConfigurationRefresh(object sender, EventArgs e)
        {
            string ou = ConfigEnvironment.GetConfigString("activeDirectorySyncOu", string.Empty);
            // previousOu starts as null, so the first refresh always restarts, even with an empty
            // OU.
            if (previousOu == ou) return;
            previousOu = ou;
            RestartIfIsMaster(previousOu);
        }
	}
}
