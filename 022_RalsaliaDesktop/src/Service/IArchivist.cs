/*
 * Serves archive queries for a user: it builds a download manifest for a path, lists the path's
 * versions, finds deleted files with progress reporting, and cancels work.
 */
using Ralsalia.Agent;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
	public interface IArchivist
	{
		IManifest CreateDownloadManifest(string userSid, string path, ImageVersion archiveVersion);

		SingleFileVersion[] GetFileVersions(string userSid, string path, bool isFile, ImageVersion archive);

		GetDeletedFilesResults GetDeletedFiles(string userSid, string[] directories, IProgressToken progressToken,
			ImageVersion archive);

		void Cancel();
	}
}
