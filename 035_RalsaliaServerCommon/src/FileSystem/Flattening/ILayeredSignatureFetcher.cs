using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.FileSystem.Flattening {
	/// <summary>
	/// Represents a file signature fetcher aimed to fetch a file signature from a dedup index, by a given path.
	/// </summary>
	public interface ILayeredSignatureFetcher {
		/// <summary>
		/// Attempts to fetch this file from the dedup index.
		/// </summary>
		/// <param name="dedupIndex"></param>
		/// <param name="fileProperties"></param>
		/// <returns></returns>
		bool TryFetchFile(IDedupIndex dedupIndex, FileProperties fileProperties);
	}
}
