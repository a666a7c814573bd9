using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.FileSystem.Flattening {
	/// <summary>
	/// Represents an object which fetches a file from a layered file system.
	/// </summary>
	public interface ILayeredFileFetcher {
		/// <summary>
		/// Attempts to fetch a file from underlying file system connected to the file system connector.
		/// </summary>
		/// <param name="fsConnector"></param>
		/// <param name="fileProperties"></param>
		/// <param name="version"></param>
		/// <returns></returns>
		bool TryFetchFile(IFileSystemConnector fsConnector, FileProperties fileProperties, string version);
	}
}
