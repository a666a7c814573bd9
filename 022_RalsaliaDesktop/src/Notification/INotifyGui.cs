/*
 * Declares the notification-area interface the notifier drives, with Windows Forms ToolTipIcon for
 * balloons: status and streaming displays, credential prompts, activation results and the menu.
 */
#region

using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

#endregion

namespace Ralsalia.Desktop.Notification
{
	public interface INotifyGui
	{
		void ShowServiceIsDownMessage();

		void SetStatus(DesktopServiceStatus status);

		void SetStreamingStatus(DesktopStreamingStatus status);

		/// <summary>
		/// timeout is passed along with the balloon, and balloonClickResult tells the GUI what to
		/// do if the user clicks it.
		/// </summary>
		void ShowBalloon(BalloonClickResult balloonClickResult, int timeout, string tipTitle, string tipText, ToolTipIcon icon);

		void ShowStreamingBalloon(string message, string filename, string requestorPath, string requestorName,
			StreamingAnnounceType type);

		void HideStreamingBalloon(string filename);

		void SetVisible(bool visible);

		/// <summary>
		/// Notify that self-kitting provisioning initializing
		/// </summary>
		void OnSelfKittingProvisionInitializing();

		void AskForCredentials(string userMessage, AuthenticateType authType);

		void OnActivateFailure(ServerError error);

		void OnActivateSuccess();
		
		void ShowMenu();
	}
}
