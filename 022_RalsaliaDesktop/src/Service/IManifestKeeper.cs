#region

using System.Management;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Service
{
	/// <summary>
	/// Manages the cvd and base-image sub-manifests.
	/// </summary>
	public interface IManifestKeeper
	{
		/// <summary>
		/// Does not increun level.
		/// </summary>
		void UpgradeBaseIncrementally();

		/// <summary>
		/// Recursively deletes all objects under volume, not including volume itself.
		/// </summary>
		/// <param name="volume"></param>
		void PruneAllBelowVolume(string volume);

		/// <summary>
		/// Reduces the manifest to its least form.
		/// </summary>
		void MakeLeast();

		/// <returns>
		/// True, if there are no anomalies in either the cvd or
		/// the base-image sub-manifests. Otherwise false
		/// </returns>
		bool SyncOk();
	}
}
