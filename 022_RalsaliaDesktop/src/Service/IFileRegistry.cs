/*
 * Exposes, through read-only properties, the shared components the service is built from:
 * file-system, registry, security and privilege wrappers, manifest handling, worker threads,
 * caches and notifier factories. Consumers take what they need from one instance instead of
 * constructing the parts themselves.
 */
#region

using System.Management;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;
using Ralsalia.Desktop.Tee;
using Ralsalia.Agent.BranchCasting;

#endregion

namespace Ralsalia.Desktop.Service
{
	/// <summary>
	/// Bundles isolated units of functionality. These are internally created if the caller didn't supply an
	/// instance to the constructor.
	/// </summary>
	public interface IFileRegistry
	{
		IManifestRepositoryContainer ManifestRepositoryContainer { get; }

		IManifestKeeper ManifestKeeper { get; }

		IWin32FileSystem Win32FileSystem { get; }

		IWin32Registry Win32Registry { get; }

		/// <summary>
		/// Beside Win32Registry there are separate X64 and X86 wrappers, one for each of the two
		/// registry views that 64-bit Windows keeps.
		/// </summary>
		IWin32Registry Win32RegistryX64 { get; }

		IWin32Registry Win32RegistryX86 { get; }

		IWin32PrivilegeWrapper Win32PrivilegeWrapper { get; }

		IWin32Api Win32Api { get; }

		ISessionManager SessionManager { get; }

		IActiveSetupLogic ActiveSetupLogic { get; }

		IWorkerThreadContainer WorkerThreadContainer { get; }

		/// <summary>
		/// Impersonator and ThreadsLogger are concrete types, so unlike the interface-typed members
		/// they cannot be swapped through this interface.
		/// </summary>
		Impersonator Impersonator { get; }

		IWin32Security Win32Security { get; }
		
		IKernel Kernel { get; }

		IVersionProvider VersionProvider { get; }

		IBranchCacheCalculationMediator BranchCacheCalculationMediator { get; }

		IHashDigestDataPerNodeCache HashDigestDataPerNodeCache { get; }

		ExecutionThreadsLogger ThreadsLogger { get; }

		IAnomalyMonitor AnomalyMonitor { get; }

		IBranchReflector BranchReflector { get; }

		ILocalCommandLogic LocalCommandLogic { get; }

		IServiceClient ServiceClient { get; } 

		IAgentCache AgentCache { get; }

		IFileSystemChangedListener FileSystemChangedListener { get; }

		IGuiNotifierFactory GuiNotifierFactory { get; }

		ISeedDiskService SeedDiskService { get; }

		IInMemoryArchiveCache InMemoryArchiveCache { get; }

		IWmiWrapper WmiWrapper { get; }

		IApplicationLifecycleGovernor ApplicationLifecycleGovernor { get; }

		ISystemMetrics SystemMetrics { get; }

		IMitigator Mitigator { get; }

		IChangedIndex ChangedIndex { get; }

		IBaseFolderSetDecider BaseFolderSetDecider { get; }

		/// <summary>
		/// ServiceClient is the only component with a setter call, so it can be supplied or
		/// replaced after this registry is constructed.
		/// </summary>
		void SetServiceClient(IServiceClient serviceClient);
	}
}
