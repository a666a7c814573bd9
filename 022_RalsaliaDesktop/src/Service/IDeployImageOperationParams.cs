/*
 * Declares read-only deployment parameters: a finish-operation major event code, a reboot request
 * type, an abort download type, a start announcement, an image type, and a configuration key
 * string for preventing sleep.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Service
{
    public interface IDeployImageOperationParams
    {
        Common.EventCodes.MajorCode FinishOperationMajorCode { get; }
        RebootRequestType RebootRequestType { get; }
        AbortDownloadType DownloadTypeForAbort { get; }
        Notification.Announcement StartAnnouncement { get; }
        ImageType DownloadImageType { get; }
        string PreventSleepConfigurationKey { get; }
    }
}
