/*
 * Gives process-wide static access to the explorer's services by forwarding each property to one
 * provider set through SetProvider. Every getter and CreateAuthorizationPolicy reads the same
 * static field, so SetProvider must run before first use.
 */
using System.IdentityModel.Policy;
using Ralsalia.Management.Explorer.CvdExplorer;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.Management.Server.Server.Security;
using Ralsalia.Management.Explorer.Cache;
using Ralsalia.Management.Explorer.Sessions;

namespace Ralsalia.Management.Explorer
{
	public class ExplorerEnvironment
	{
		/// <summary>
		/// Null until SetProvider is called, so any getter used before then throws
		/// NullReferenceException. A later SetProvider call swaps the services for all callers at
		/// once.
		/// </summary>
		private static IExplorerEnvironmentProvider provider;

		public static void SetProvider(IExplorerEnvironmentProvider p)
		{
			provider = p;
		}

		public static IStorage Storage
		{
			get { return provider.Storage; }
		}

		public static IManagementStorageOperations ManagementStorageOperations
		{
			get { return provider.ManagementStorageOperations; }
		}

		public static IExplorerValidator Validator
		{
			get { return provider.Validator; }
		}

		public static ICvdExplorer CvdExplorer
		{
			get { return provider.CvdExplorer; }
		}

		public static IAuditEventGenerator AuditEventGenerator
		{
			get { return provider.AuditEventGenerator; }
		}

		public static IExplorerFileAccessor FileAccessor
		{
			get
			{
				return provider.FileAccessor;
			}
		}

		public static ICachingManifestFetcher CachingManifestFetcher
		{
			get
			{
				return provider.CachingManifestFetcher;
			}
		}

		public static IProfileInfoCache ProfileInfoCache
		{
			get
			{
				return provider.ProfileInfoCache;
			}
		}

		/// <summary>
		/// Goes to the provider on each call; the real provider builds a new policy every time.
		/// </summary>
		public static IAuthorizationPolicy CreateAuthorizationPolicy()
		{
			return provider.CreateAuthorizationPolicy();
		}

		public static ISessionManager SessionManager
		{
			get
			{
				return provider.SessionManager;
			}
		}

		public static IServerRefresher ServerRefresher
		{
			get { return provider.ServerRefresher; }
		}
	}
}
