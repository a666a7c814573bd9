using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.FileSystem.Flattening {
	/// <summary>
	/// Represents an object which goes through many files in the layered file system, and fetches a file from underlying file system connected to the file system connector.
	/// </summary>
	public interface ILayeredMultiFileFetcher {
		/// <summary>
		/// Attempts to load a file.
		/// </summary>
		/// <param name="fsConnector"></param>
		/// <param name="fileProperties"></param>
		/// <returns></returns>
		bool TryFetchFile(IFileSystemConnector fsConnector, FileProperties fileProperties);
	}
}
