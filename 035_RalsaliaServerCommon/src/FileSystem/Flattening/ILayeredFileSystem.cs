using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.FileSystem.Flattening {
	/// <summary>
	/// A collection of file fetching mechanisms, aimed to allow
	/// extremely fast ways of fetching a file by path, signature or whatever,
	/// from a layered file system.
	/// </summary>
	public interface ILayeredFileSystem {
		/// <summary>
		/// Attempts to fetch a file from fs stack using the given fetcher.
		/// </summary>
		/// <param name="path"></param>
		/// <param name="fetcher"></param>
		/// <param name="topVersion"></param>
		/// <returns></returns>
		bool TryFetchFileLayers(string path, ILayeredMultiFileFetcher fetcher, string topVersion);

		/// <summary>
		/// Attempts to fetch a file from fs stack using the given fetcher using the provided file properties
		/// </summary>
		/// <param name="fileProperties"></param>
		/// <param name="fetcher"></param>
		/// <param name="topVersion"></param>
		/// <returns></returns>
		bool TryFetchFileLayers(FileProperties fileProperties, ILayeredMultiFileFetcher fetcher, string topVersion);

		/// <summary>
		/// Attempts to fetch a file from fs stack using the given fetcher.
		/// </summary>
		/// <param name="path"></param>
		/// <param name="fetcher"></param>
		/// <returns></returns>
		bool TryFetchFile(string path, ILayeredSignatureFetcher fetcher);

		/// <summary>
		/// Attempts to fetch a file from fs stack. The fetcher is created using the given file properties.
		/// </summary>
		/// <param name="fileProperties"></param>
		/// <param name="fetcher"></param>
		/// <returns></returns>
		bool TryFetchFile(FileProperties fileProperties, ILayeredSignatureFetcher fetcher);

		/// <summary>
		/// Attempts to fetch a file from fs stack. The fetcher is created using the give file properties.
		/// </summary>
		/// <param name="fileProperties"></param>
		/// <param name="fetcher"></param>
		/// <returns></returns>
		bool TryFetchFile(FileProperties fileProperties, ILayeredFileFetcher fetcher);

		/// <summary>
		/// Gets the underlying file system.
		/// </summary>
		IFileSystem UnderlyingFileSystem { get; }
	}
}
