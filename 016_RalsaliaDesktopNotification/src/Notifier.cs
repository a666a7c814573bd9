using System;
using System.IO;
using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Notification
{
    /// <summary>
    /// The object the desktop service calls over IPC remoting (published by
    /// <see cref="Publisher"/>): it hands each call on to the tray's world and GUI. Balloon texts
    /// come from NotifyResources: an announcement's text is its name followed by "Message".
    /// </summary>
    public class Notifier : MarshalByRefObject, INotifier
    {
        public const int BalloonTimeoutMs = 10 * Constants.SEC;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(Notifier));

        /// <summary>
        /// Kept for as long as the process lives, so the service always reaches the same object.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Every status is also the service's heartbeat, and carries the policy whose configuration
        /// the tray follows.
        /// </summary>
        public void SetStatus(DesktopServiceStatus desktopStatus)
        {
            T.Self.ServiceIsAlive();
            T.Self.GetPolicyContainer().UpdatePolicyIfNeeded(desktopStatus.policyId);
            T.Self.GetNotifyGui().SetStatus(desktopStatus);
        }

        public void SetStreamingStatus(DesktopStreamingStatus desktopStreamingStatus)
        {
            T.Self.GetNotifyGui().SetStreamingStatus(desktopStreamingStatus);
        }

        public void AnnounceStreaming(string filename, string requestorPath, StreamingAnnounceType announceType)
        {
            string message = NotificationResources.GetString("Streaming" + announceType + "Message");
            T.Self.GetNotifyGui().ShowStreamingBalloon(message, filename, requestorPath, T.Self.GetExecutableDescription(requestorPath), announceType);
        }

        public void HideStreamingAnnouncement(string filename)
        {
            T.Self.GetNotifyGui().HideStreamingBalloon(filename);
        }

        public void UnsafeAnnounceReboot(RebootRequestType requestType, bool timeoutEnabled, out bool cancelled)
        {
            T.Self.AnnounceReboot(requestType, timeoutEnabled, out cancelled);
        }

        public void CancelRebootAnnouncement()
        {
            T.Self.CancelRebootAnnouncement();
        }

        /// <summary>
        /// The details, when given, follow the announcement's text on a line of their own.
        /// </summary>
        public bool Announce(Announcement announcement, string details)
        {
            logger.InfoFormat("Announce {0} {1}", announcement, details);
            if (announcement == Announcement.None)
            {
                return false;
            }

            string text = NotificationResources.GetString(announcement + "Message");
            if (!string.IsNullOrEmpty(details))
            {
                text += Environment.NewLine + details;
            }

            T.Self.GetNotifyGui().ShowBalloon(BalloonClickResult.ShowStatusWindow, BalloonTimeoutMs, Brand.GetBrandedProductName(), text, ToolTipIcon.Info);
            return true;
        }

        /// <summary>
        /// Clicking the balloon starts the disk cleanup tool. A required size of 0 means the amount
        /// is not known.
        /// </summary>
        public bool AnnounceNotEnoughDiskSpace(string driveLetter, ulong requiredSize, DiskSpaceIssueType diskSpaceIssueType)
        {
            logger.InfoFormat("AnnounceNotEnoughDiskSpace {0} {1} {2}", driveLetter, requiredSize, diskSpaceIssueType);
            string text = requiredSize == 0
                ? string.Format(NotifyResources.NotEnoughDiskSpaceMessageFormat, driveLetter)
                : string.Format(NotifyResources.NotEnoughDiskSpaceWithSizeMessageFormat, driveLetter, (ulong)Math.Ceiling(requiredSize / (Constants.KB * Constants.KB)));
            T.Self.GetNotifyGui().ShowBalloon(BalloonClickResult.StartDiskCleanup, BalloonTimeoutMs, Brand.GetBrandedProductName(), text, ToolTipIcon.Warning);
            return true;
        }

        public UserData GetUserData()
        {
            return new UserData(T.Self.GetUserName(), T.Self.GetActiveDirectoryGroups());
        }

        public int GetLastInputTickCount()
        {
            return T.Self.GetLastInputTickCount();
        }

        public UserProfile GetUserProfile()
        {
            return T.Self.GetUserProfile();
        }

        public void OnActivateSuccess()
        {
            T.Self.GetNotifyGui().OnActivateSuccess();
        }

        public void OnActivateFailure(ServerError error)
        {
            T.Self.GetNotifyGui().OnActivateFailure(error);
        }

        public void RequestWebAccessActivation(string customMessage)
        {
            T.Self.GetNotifyGui().AskForCredentials(customMessage, AuthenticateType.WebAccess);
        }

        public void RefreshExplorer()
        {
            T.Self.RefreshExplorer();
        }

        /// <summary>
        /// Writes the streaming message window's stylesheet to a new temporary file and returns
        /// that file's name.
        /// </summary>
        public static string CreateStreamingMessage()
        {
            string path = T.Self.GetTempFileName();
            File.WriteAllText(path, NeutralLocaleResources.StreamingMessage_xslt);
            return path;
        }
    }
}
