/*
 * Builds the production explorer services once, in its constructor, from the shared server
 * environment and two config values, then hands out the same instances through its properties.
 * Only path translators and authorization policies are built per call; every other member returns
 * the instance made in the constructor.
 */
using System.IdentityModel.Policy;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Management.Common;
using Ralsalia.Management.Explorer.Cache;
using Ralsalia.Management.Explorer.CvdExplorer;
using Ralsalia.Management.Explorer.Sessions;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management;
using Ralsalia.Server.Common.Management.Server;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.Management.Server.Server.Security;
using Ralsalia.Server.Common.UserProfiles;

namespace Ralsalia.Management.Explorer
{
	public class RealExplorerEnvironmentProvider : IExplorerEnvironmentProvider
	{
		private readonly IStorage storage;
		private readonly IManagementStorageOperations managementStorageOperations;
		private readonly IAuditEventGenerator auditEventGenerator;
		private readonly IExplorerValidator validator;
		private readonly ICvdExplorer cvdExplorer;
		private readonly IExplorerFileAccessor fileAccessor;
		private readonly ICachingManifestFetcher cachingManifestFetcher;
		private readonly IProfileInfoCache profileInfoCache;
		private readonly ISessionManager sessionManager;
		private readonly IServerRefresher serverRefresher;

		public RealExplorerEnvironmentProvider(IServerCommonEnvironment serverCommonEnvironment)
		{
			storage = serverCommonEnvironment.Storage;
			managementStorageOperations = serverCommonEnvironment.ManagementStorageOperations;
			// The validator shares this provider's storage and storage operations.
			var validations = serverCommonEnvironment.SimpleValidations;
			validator = new ExplorerValidator(storage, managementStorageOperations, validations);
			fileAccessor = new ExplorerFileAccessor(serverCommonEnvironment.CvdAccessorCreator);
			// CvdExplorer receives this provider while the constructor is still running. At that
			// point auditEventGenerator, cachingManifestFetcher, profileInfoCache, sessionManager
			// and serverRefresher are still null, so its constructor must not read them.
			cvdExplorer = new CvdExplorer.CvdExplorer(this);
			auditEventGenerator = new AuditEventGenerator(new ElementNameUtil(storage));
			// Max size for the manifest cache comes from config key explorerManifestCacheMaxSize,
			// with a default of 500.
			uint cacheMaxSize = ConfigEnvironment.GetConfigNumericUint("explorerManifestCacheMaxSize", 500);
			cachingManifestFetcher = new CachingManifestFetcher(ManagementEnvironment.CreateManifestCachingUtils(), cacheMaxSize);
			// Max size for the profile info cache comes from config key
			// explorerProfileInfoCacheMaxSize, with a default of 20.
			uint infoCacheMaxSize = ConfigEnvironment.GetConfigNumericUint("explorerProfileInfoCacheMaxSize", 20);
			profileInfoCache = new ProfileInfoCache(infoCacheMaxSize);
			// Sessions are timed with the real clock, so the one-hour timeout in SessionManager
			// follows UTC wall-clock time.
			sessionManager = new SessionManager(new RealTimeService());
			serverRefresher = new ServerRefresher();
		}

		public IStorage Storage
		{
			get { return storage; }
		}

		public IManagementStorageOperations ManagementStorageOperations
		{
			get { return managementStorageOperations; }
		}

		public IExplorerValidator Validator
		{
			get { return validator; }
		}

		public IAuditEventGenerator AuditEventGenerator
		{
			get { return auditEventGenerator; }
		}

		public IExplorerFileAccessor FileAccessor
		{
			get { return fileAccessor; }
		}
		
		public ICachingManifestFetcher CachingManifestFetcher
		{
			get { return cachingManifestFetcher; }
		}

		public IProfileInfoCache ProfileInfoCache
		{
			get { return profileInfoCache; }
		}

		public ICvdExplorer CvdExplorer
		{
			get { return cvdExplorer; }
		}

		/// <summary>
		/// Each call creates a new authenticator, permissions store and adWrapper and wraps them in
		/// a new PrincipalsCache, so whatever that cache holds lasts only as long as the returned
		/// policy.
		/// </summary>
		public IAuthorizationPolicy CreateAuthorizationPolicy()
		{
			var authenticator = ManagementEnvironment.CreateAuthenticator();
			var permissionsStore = ManagementEnvironment.CreatePermissionsStore();
			var adWrapper = ManagementEnvironment.CreateAdWrapper();
			return new CustomAuthorizationPolicy(new PrincipalsCache(authenticator, permissionsStore, adWrapper));
		}

		/// <summary>
		/// A new factory on each call is cheap, since it holds only the shared file accessor.
		/// </summary>
		public IPathTranslator CreatePathTranslator(CvdAccessInfo cvdAccessInfo, ImageVersion version, ServerEventMajorCode errorCode)
		{
			return new PathTranslatorFactory(fileAccessor).CreatePathTranslator(cvdAccessInfo, version, errorCode);
		}

		public ISessionManager SessionManager
		{
			get
			{
				return sessionManager;
			}
		}

		public IServerRefresher ServerRefresher
		{
			get { return serverRefresher; }
		}
	}
}
