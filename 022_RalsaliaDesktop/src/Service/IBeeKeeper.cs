using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
	public interface IBeeKeeper
	{
		/// <summary>
		/// Get all the base image hive files that needs registry cleanup (excluding the Default Hive).
		/// </summary>
		/// <returns> Array of hive paths. </returns>
		string[] GetBaseImageHivePaths();

		/// <summary>
		/// Get all the computer hive files that needs registry cleanup (excluding the Default Hive).
		/// </summary>
		/// <returns> Array of hive paths. </returns>
		string[] GetComputerHivePaths();

		/// <summary>
		/// Get all the cvd hive files.
		/// The paths are <b>always</b> hard-linked.
		/// </summary>
		/// <returns> Array of hive paths. </returns>
		string[] GetCvdHivePaths();

		/// <summary>
		/// Get all the User hive files (<see cref="GetUserHivePaths()"/>), except for the build-in user
		/// profile hive files.
		/// Note that this path is <b>always</b> hard-linked.
		/// </summary>
		/// <returns> Array of hive paths. </returns>
		string[] GetLocalAndDomainNtuserHivePaths();

		/// <summary>
		/// Get all builtin user profile hive paths (Currently, this is only the LocalService hive).
		/// Note that in contrast to what we see when navigating directory structure, this path is
		/// <b>always</b> hard-linked.
		/// </summary>
		/// <returns>Array of hive paths</returns>
		string[] GetBuiltinUserProfileHivePaths();

		/// <summary>
		/// Get all the user hive files: the Default Hive, the Computer Hive and all other sub-hives, including
		/// system hives (located in System32\config folder) and userprofile hives.
		/// </summary>
		/// <returns> Array of hive paths </returns>
		string[] GetUserHivePaths();

		/// <summary>
		/// Gets the default hive path.
		/// </summary>
		string GetDefaultHivePath();

		/// <summary>
		/// Get all the base image hive paths (<see cref="GetBaseImageHivePaths"/>), which are native to the local
		/// non-VSC volume
		/// </summary>
		/// <returns> Array of hive paths </returns>
		string[] GetLocalBaseImageHivePaths();

		/// <summary>
		/// Finds where the hive at hivePath is loaded.
		/// </summary>
		HiveKey GetHiveKey(string hivePath);

		/// <summary>
		/// Reads the default control set from a hive already loaded at loadedKeyPath.
		/// </summary>
		string GetDefaultControlSet(string loadedKeyPath);
	}
}
