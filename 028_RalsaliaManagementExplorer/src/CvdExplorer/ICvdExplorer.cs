/*
 * Declares the browsing operations over a CVD image: listing a directory, opening a file stream,
 * reading file info and finding an entry's type, each addressed by validated access info, an image
 * version and a path.
 */
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Management.Explorer.Cache;

namespace Ralsalia.Management.Explorer.CvdExplorer
{
	public interface ICvdExplorer
	{
		DirContentsWithArchiveInfo GetDirectoryContents(CvdAccessInfo cvdAccessInfo, ImageVersion version, string path);
		IFileStream OpenFileStream(CvdAccessInfo cvdAccessInfo, ImageVersion version, string path);
		ManagementFileInfo GetFileInfo(CvdAccessInfo cvdAccessInfo, ImageVersion version, string path);
		EntryType GetEntryType(CvdAccessInfo cvdAccessInfo, ImageVersion version, string path);
	}
}
