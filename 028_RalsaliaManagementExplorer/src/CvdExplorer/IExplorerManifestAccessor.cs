/*
 * Declares reads of directory contents, file info and entry type from a manifest for a given CVD
 * and archive, plus the manifest's signature and size.
 */
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common;

namespace Ralsalia.Management.Explorer.CvdExplorer
{
	public interface IExplorerManifestAccessor
	{
		DirContentsWithArchiveInfo GetDirectoryContents(Pvd cvd, ArchiveInfo archiveInfo, string path);
		ManagementFileInfo GetFileInfo(Pvd cvd, ArchiveInfo archiveInfo, string path);
		EntryType GetEntryType(Pvd cvd, ArchiveInfo archiveInfo, string path);

		Signature ManifestSignature { get; }

		long ManifestSize { get; }
	}
}
