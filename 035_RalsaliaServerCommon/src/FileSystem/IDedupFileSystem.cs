using System;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Randomness;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Volumes;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;

namespace Ralsalia.Server.Common.FileSystem {
	/// <summary>
	/// A file system which aimed at eliminating duplication while
	/// maintaining aggregated signatures for each container.
	/// </summary>
	public interface IDedupFileSystem : IFileSystem, IFileCreator, IReadOnlyFileSystem, IFileOpener, IDedupIndex {
		/// <summary>
		/// Attempts to recover from the last serious error.
		/// If an error has recovered, indicates a volume is online.
		/// </summary>
		/// <returns></returns>
		bool TryRecoverAfterError();

		/// <summary>
		/// Forces ref count update to be written.
		/// </summary>
		/// <param name="completionCallback"></param>
		void ForceFlush(Action completionCallback);
	}
}
