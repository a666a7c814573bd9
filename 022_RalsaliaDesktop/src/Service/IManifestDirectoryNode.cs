/*
 * Exposes a directory node's children as an array of ManifestDirectoryNode.
 */
#region

using System.Management;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface IManifestDirectoryNode
	{
		ManifestDirectoryNode[] Children { get; }
	}
}
