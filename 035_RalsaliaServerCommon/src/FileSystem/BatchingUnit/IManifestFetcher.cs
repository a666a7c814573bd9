using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Common.FileSystem.BatchingUnit {
	/// <summary>
	/// Represents an object which could fetch manifests.
	/// </summary>
	public interface IManifestFetcher {
		/// <summary>
		/// Gets a binary streaming manifest.
		/// </summary>
		/// <param name="fileSystem"></param>
		/// <param name="manifestPath"></param>
		/// <returns></returns>
		IStreamingManifest GetBinaryStreamingManifest(IFileOpener fileSystem, string manifestPath);
	}
}
