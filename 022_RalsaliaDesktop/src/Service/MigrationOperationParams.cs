/*
 * Supplies fixed settings for deploying a migration image: the major event code for finishing, the
 * reboot request type, the announcement sent at start, the image type to download and the
 * configuration key that controls sleep prevention.
 */
namespace Ralsalia.Desktop.Service
{
    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Desktop.Common;
    using Ralsalia.Desktop.Notification;

    public class MigrationOperationParams : IDeployImageOperationParams
    {
        public EventCodes.MajorCode FinishOperationMajorCode
        {
            get { return EventCodes.MajorCode.FINISH_MIGRATION; }
        }

        public RebootRequestType RebootRequestType
        {
            get { return RebootRequestType.Migration; }
        }

        public AbortDownloadType DownloadTypeForAbort
        {
            get
            {
                // No abort download type is reported for migration, unlike provisioning.
                return AbortDownloadType.None;
            }
        }

        public Announcement StartAnnouncement
        {
            get { return Announcement.Migration; }
        }

        public ImageType DownloadImageType
        {
            get { return ImageType.Win7Migration; }
        }

        public string PreventSleepConfigurationKey
        {
            get
            {
                return "preventSleepOnMigration";
            }
        }
    }
}
