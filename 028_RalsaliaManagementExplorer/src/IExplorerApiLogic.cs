/*
 * Declares the explorer's public operations for a user: listing the user's CVDs or all CVDs,
 * reading a CVD's archives, listing directories, reading file info, and downloading one or several
 * files as streams at a given image version. It also covers login, logout, an EFS check and a
 * version check against the version the caller's proxy supplies.
 */
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Management.Explorer.Cache;
using Ralsalia.Management.Explorer.CvdExplorer;
using Ralsalia.Management.Explorer.Sessions;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.UserProfiles;

namespace Ralsalia.Management.Explorer
{
	public interface IExplorerApiLogic
	{
		IList<ExplorerCvdInfo> GetUserCvds(User user);

		IList<ExplorerCvdInfo> GetAllCvds(User user, string searchString);

		FullCvdInfo GetCvdArchives(User user, PvdId pvdId);

		DirectoryContents ListDirectoryContents(User user, PvdId pvdId, ImageVersion version, string path);

		ManagementFileInfo GetFileInfo(User user, PvdId pvdId, ImageVersion version, string path);

		Stream DownloadFile(User user, PvdId pvdId, ImageVersion version, string path);

		Stream DownloadFiles(User user, PvdId pvdId, ImageVersion version, string[] path);

		bool CheckEFS(User user, PvdId pvdId, ImageVersion version, string[] path);

		void Login(User user);

		void Logout(User user);

		bool EnsureSameVersion(string proxyVersionSupplied);

		bool EnableWebAccess();
	}
}
