/*
 * Offers a sync check, a post-restore step and the manifest node count.
 */
#region

using System.Management;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface IJit
	{
		void SyncOk();

		void PostRestore();

		int GetManifestNodeCount();
	}
}
