/*
 * Supplies fixed settings for deploying a provisioning image: the major event code for finishing,
 * the reboot request type, the abort download type, the start announcement, the image type to
 * download and the configuration key that controls sleep prevention.
 */
namespace Ralsalia.Desktop.Service
{
    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Desktop.Common;
    using Ralsalia.Desktop.Notification;

    public class ProvisioningOperationParams : IDeployImageOperationParams
    {
        public EventCodes.MajorCode FinishOperationMajorCode
        {
            get { return EventCodes.MajorCode.FINISH_PROVISIONING; }
        }

        public RebootRequestType RebootRequestType
        {
            get { return RebootRequestType.Provisioning; }
        }

        public AbortDownloadType DownloadTypeForAbort
        {
            get
            {
                // Provisioning reports its own abort download type, where migration reports None.
                return AbortDownloadType.Provisioning;
            }
        }

        public Announcement StartAnnouncement
        {
            get { return Announcement.Provisioning; }
        }

        public ImageType DownloadImageType
        {
            get { return ImageType.DeviceProvisioning; }
        }

        public string PreventSleepConfigurationKey
        {
            get
            {
                return "preventSleepOnProvisioning";
            }
        }
    }
}
