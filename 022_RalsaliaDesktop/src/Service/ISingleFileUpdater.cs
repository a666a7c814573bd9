/*
 * Tries to download one manifest node, returning whether it succeeded and the number of bytes
 * downloaded.
 */
#region

using System.Management;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface ISingleFileUpdater
	{
		bool TryDownloadSingleFile(ManifestNode downloadNode, out uint bytesDownloaded);

		void SyncOk();
	}
}
