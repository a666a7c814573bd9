#region

using System.Management;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface IHKLMHivesRegistryCleanup
	{
		/// <summary>
		/// Cleans up the HKLM hives registry.
		/// The job of this method is to clean-up all hives so only what exists in
		/// the hives shown in SYSTEM\CurrentControlSet\services, and 
		/// Software\Microsoft\Windows NT\CurrentVersion\ProfileList 
		/// (named ProfileList_*) remain, cutting off HiveMappings in cvd, keeping hive files
		/// below the 'DefaultBaseHiveMappingDirectory' in the base image,  'DefaultCvdHiveMappingDirectory'
		/// in cvd's, and excluding all other hive files.
		/// This method also cleans the UsbStor hive from all unneeded keys (see class documents)
		/// </summary>
		/// <param name="baseImageBeeKeeper">
		/// The base image <see cref="IBeeKeeper"/> implementation.
		/// Used to copy missing hive's to the cvd.
		/// </param>
		/// <param name="cvdBeeKeeper">
		/// The base cvd <see cref="IBeeKeeper"/> implementation.
		/// Used to get the current cvd's hive so that the hive can be pruned.
		/// </param>
		/// <param name="newSyncLevel">
		/// The a new level which the cvd will be synced to.
		/// Used to bring file's not existing in the cvd from the base image.
		/// </param>
		void CleanupHKLMRegistryHives(
			IBeeKeeper baseImageBeeKeeper,
			IBeeKeeper cvdBeeKeeper,
			uint newSyncLevel);

		/// <summary>
		/// As <see cref="CleanupHKLMRegistryHives"/> but without the need to refer to the base
		/// image. This is useful to at the end of migration, when the base image is ok but
		/// HKLM is out-of-sync with that BI
		/// </summary>
		/// <param name="cvdBeeKeeper"></param>
		void CleanupCvdHKLMRegistryHives(
			IBeeKeeper cvdBeeKeeper);

		/// <summary>
		/// Checks that the hives are consistent after cleanup.
		/// </summary>
		void SyncOk();
	}
}
