/*
 * Declares the set of services the explorer runs on, which ExplorerEnvironment exposes statically;
 * RealExplorerEnvironmentProvider supplies the production set.
 */
using System.IdentityModel.Policy;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Explorer.Cache;
using Ralsalia.Management.Explorer.CvdExplorer;
using Ralsalia.Management.Explorer.Sessions;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Modules;

namespace Ralsalia.Management.Explorer
{
	public interface IExplorerEnvironmentProvider
	{
		IStorage Storage { get; }
		IManagementStorageOperations ManagementStorageOperations { get; }
		
		IExplorerValidator Validator { get;}

		IAuditEventGenerator AuditEventGenerator { get; }
		
		IExplorerFileAccessor FileAccessor { get; }

		ICachingManifestFetcher CachingManifestFetcher { get; }

		IProfileInfoCache ProfileInfoCache { get; }

		ICvdExplorer CvdExplorer { get; }

		IAuthorizationPolicy CreateAuthorizationPolicy();

		/// <summary>
		/// Picks a path translator for the validated access info and version, throwing a fault with
		/// errorCode when the user has no profile at that version. Unlike the other members,
		/// ExplorerEnvironment does not forward it.
		/// </summary>
		IPathTranslator CreatePathTranslator(CvdAccessInfo cvdAccessInfo, ImageVersion version, ServerEventMajorCode errorCode);

		ISessionManager SessionManager { get; }

		IServerRefresher ServerRefresher { get; }
	}
}
