#region

using System;

#endregion

namespace Ralsalia.Desktop.Notification
{
	/// <summary>
	/// Tray notice kinds; the names may be stored, so existing ones should not be renamed.
	/// </summary>
	public enum Announcement
	{
		/// <summary>
		/// No announcement
		/// </summary>
		None,

		/// <summary>
		/// Balloon appears when the initial download is accomplished
		/// </summary>
		DownloadImage,

		/// <summary>
		/// Restore will occur
		/// </summary>
		Restore,

		/// <summary>
		/// Image has been downloaded, but file verification hasn't been completed.
		/// </summary>
		VerifyingDownload,

		/// <summary>
		/// Reaction to VSS test failure.
		/// </summary>
		VssFailure,

		/// <summary>
		/// Informs the user when migration process started.
		/// </summary>
		Migration,

		/// <summary>
		/// Informs the user when the base image has been updated.
		/// </summary>
		BaseImageWasUpdated,

		/// <summary>
		/// Informs the user when the base image has been updated and the network driver was updated.
		/// </summary>
		BaseImageWasUpdatedWithNetworkDriverUpdate,

		/// <summary>
		/// Migration finished
		/// </summary>
		MigrationCompleted,

		/// <summary>
		/// User's data has been restored
		/// </summary>
		RestoreUserDataCompleted,

		/// <summary>
		/// Upgrade is in progress
		/// </summary>
		Upgrading,

		/// <summary>
		/// Activation
		/// </summary>
		Provisioning,

		/// <summary>
		/// Activation
		/// </summary>
		ProvisioningCompleted,

		/// <summary>
		/// Prescan and postscan notices come before and after an install the user must run.
		/// </summary>
		PrescanStarted,

		UserShouldInstall,

		PostscanStarted,

		/// <summary>
		/// Image has been restored, but file verification hasn't been completed.
		/// </summary>
		VerifyingRestore,

		/// <summary>
		/// Layer update completed
		/// </summary>
		LayerUpdateCompleted,

		/// <summary>
		/// Action needs to be performed after windows update before rebooting
		/// </summary>
		WindowsUpdateActionNeeded
	}
}
