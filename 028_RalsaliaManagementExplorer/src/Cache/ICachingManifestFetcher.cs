/*
 * Declares a fetcher that takes a file opener and returns an accessor for reading an explorer
 * manifest.
 */
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Management.Explorer.CvdExplorer;

namespace Ralsalia.Management.Explorer.Cache
{
	public interface ICachingManifestFetcher
	{
		IExplorerManifestAccessor FetchManifest(IFileOpener fileSystem);
	}
}
