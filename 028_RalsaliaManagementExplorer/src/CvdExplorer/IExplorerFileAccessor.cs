/*
 * Declares the lower-level operations that resolve archives and read directories, files and entry
 * types of a CVD at an image version, taking the user's SID instead of a CvdAccessInfo.
 */
using System.Collections.Generic;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.UserProfiles;

namespace Ralsalia.Management.Explorer.CvdExplorer
{
	public interface IExplorerFileAccessor
	{
		ArchiveInfo ResolveArchiveInfo(Pvd cvd, ImageVersion version);

		DirContentsWithArchiveInfo GetDirectoryContents(Pvd cvd, ImageVersion version, string path, string userSid);

		IFileStream OpenFileStream(Pvd cvd, ImageVersion version, string path, string userSid);

		ManagementFileInfo GetFileInfo(Pvd cvd, ImageVersion version, string path, string userSid);

		EntryType GetEntryType(Pvd cvd, ImageVersion version, string path, string userSid);

		IList<ExtendedArchiveInfo> GetCvdArchives(Pvd cvd);

		/// <summary>
		/// PathTranslatorFactory matches the LocalSid of these entries against the caller's SID and
		/// accepts a null result.
		/// </summary>
		IList<ExtendedUserProfileInfo> GetUserProfileInfos(Pvd cvd, ImageVersion version);
	}
}
