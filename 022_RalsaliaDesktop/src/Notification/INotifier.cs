/*
 * Declares what the service asks of the notifier: status updates, streaming and reboot
 * announcements, disk-space warnings and activation results, plus queries for user data, the user
 * profile and the last-input tick count.
 */
#region

using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

#endregion

namespace Ralsalia.Desktop.Notification
{
	public interface INotifier
	{
		void SetStatus(DesktopServiceStatus desktopStatus);

		void SetStreamingStatus(DesktopStreamingStatus desktopStreamingStatus);

		void AnnounceStreaming(string filename, string requestorPath, StreamingAnnounceType announceType);

		void HideStreamingAnnouncement(string filename);

		/// <summary>
		/// The out cancelled flag means the outcome of the reboot announcement is known when the
		/// call returns.
		/// </summary>
		void UnsafeAnnounceReboot(RebootRequestType requestType, bool timeoutEnabled, out bool cancelled);

		/// <summary>
		/// for backward compatibility with CIB, used in case boot nag/block are not supported
		/// </summary>
		void CancelRebootAnnouncement();

		bool Announce(Announcement announcement, string details);

		bool AnnounceNotEnoughDiskSpace(string driveLetter, ulong requiredSize, DiskSpaceIssueType diskSpaceIssueType);

		UserData GetUserData();

		int GetLastInputTickCount();

		UserProfile GetUserProfile();

		void OnActivateSuccess();

		void OnActivateFailure(ServerError error);

		void RequestWebAccessActivation(string customMessage);

		void RefreshExplorer();
	}
}
