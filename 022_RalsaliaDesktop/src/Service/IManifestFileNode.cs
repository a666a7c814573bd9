/*
 * Holds a file node's id, sync and logical paths, metadata and link count, alongside the array of
 * its hard-link instances.
 */
#region

using System.Management;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface IManifestFileNode
	{
		uint FileId { get; set; }

		string SyncPath { get; set; }

		string LogicalPath { get; set; }

		ManifestMetadata Metadata { get; set; }

		uint NumberOfLinks { get; set; }

		HardLinkInstance[] HardLinks { get; set; }
	}
}
