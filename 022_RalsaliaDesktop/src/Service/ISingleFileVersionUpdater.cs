/*
 * Lists the versions of a path in an archive, for a file or a directory.
 */
#region

using System.Management;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface ISingleFileVersionUpdater
	{
		SingleFileVersion[] GetFileVersions(string path, bool isFile, ImageVersion archive);
	}
}
