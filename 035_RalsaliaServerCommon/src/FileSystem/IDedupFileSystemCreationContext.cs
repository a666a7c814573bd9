using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Volumes;

namespace Ralsalia.Server.Common.FileSystem {
	/// <summary>
	/// Represents the dedup file system creation context - used to
	/// tighten the coupling among neighbour objects that are created
	/// under dedup file system.
	/// </summary>
	public interface IDedupFileSystemCreationContext {
		/// <summary>
		/// Gets the volume.
		/// </summary>
		Volume Volume { get; }

		/// <summary>
		/// Gets the file system.
		/// </summary>
		IFileSystem FileSystem { get; }

		/// <summary>
		/// Gets the server common environment.
		/// </summary>
		IServerCommonEnvironment ServerCommonEnvironment { get; }

		/// <summary>
		/// Gets the ref count updater.
		/// </summary>
		IRefCountUpdater RefCountUpdater { get; }

		/// <summary>
		/// Gets the sis gen2 data volume cache.
		/// </summary>
		IPersistentSisEntriesCache SisGen2DataCache { get; }

		/// <summary>
		/// Gets the sis gen2 meta volume cache.
		/// </summary>
		IPersistentSisEntriesCache SisGen2MetaCache { get; }
	}
}
