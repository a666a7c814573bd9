/*
 * Reacts to download errors reported by the server and reports disk shortages. HandleError builds
 * a fresh instance, which fetches the container, marquee, desktop service and event logger. Go
 * then checks for a branch reflector retry status first; otherwise the error code selects a plain
 * reconnect, a reconnect after a configured wait, or a handler that also marks a light scan or
 * failure, writes logs, blacklists mismatched paths or aborts the download. Every branch ends with
 * CancelTransferAndConnect. ReportNotEnoughDiskSpace is static and chooses between a short
 * warning, a log of the needed size, or a balloon with a full breakdown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Resources;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;
using MajorCode = Ralsalia.Desktop.Common.EventCodes.MajorCode;
using MinorCode = Ralsalia.Desktop.Common.EventCodes.MinorCode;

namespace Ralsalia.Desktop.Service
{
    public class DownloadFinale
    {
        /// <summary>
        /// Keys passed to EventCode.GetDesktopMessage to fetch localized format strings. Each
        /// format expects the arguments supplied where it is used.
        /// </summary>
        private const long NotEnoughDiskSpaceMessageId = 10003;
        private const long NotEnoughDiskSpaceRequiredSizeMessageId = 10002;
        private const long NotEnoughDiskSpaceBreakdownMessageId = 10001;
        private const long CannotEncryptFileMessageId = 12000;

        private readonly ILogger logger = LogFactory.GetLogger(typeof(DownloadFinale));
        private IContainer container;
        private IMarquee marquee;
        private IDesktopService desktopService;
        private IEventLogger eventLogger;

        public static void HandleError(ServerError error)
        {
            new DownloadFinale().Go(error);
        }

        /// <summary>
        /// The requirement adds twice the configured DiskSizeThreshold to the server's figure.
        /// Example: RequiredSize 1 GB and a threshold of 512 MB give 2 GB. With 3 GB free only the
        /// required size is logged, and with 1.5 GB free the balloon reports a 0.5 GB shortfall.
        /// Outside the DownloadImage and Restore states the short message is used whatever the
        /// figures, although free space is still read. ulong.Parse throws if the setting is not a
        /// non-negative whole number.
        /// </summary>
        public static void ReportNotEnoughDiskSpace(NotEnoughDiskSpaceError error, DesktopState state)
        {
            ulong driveSizeThreshold = ulong.Parse(T.Self.GetConfiguration().GetConfigString("DiskSizeThreshold"));
            ulong requiredSizeWithThreshold = error.RequiredSize + driveSizeThreshold * 2;
            ulong driveFreeBytes = (ulong)T.Self.GetDriveFreeBytes(error.DriveLetter.ToString());

            if (!ShouldReportWithDetails(state))
            {
                DiskSpaceBalloonAndLogWithoutDetails(error.DriveLetter);
                return;
            }

            // The test is strictly greater than. Free space equal to the requirement takes the
            // breakdown path, where the shortfall then comes out as 0.
            if (driveFreeBytes > requiredSizeWithThreshold)
            {
                DiskSpaceLogWithRequiredSize(error.DriveLetter, requiredSizeWithThreshold);
                return;
            }

            DiskSpaceBalloonAndLogWithDetails(error.DriveLetter, requiredSizeWithThreshold, driveFreeBytes);
        }

        private static bool ShouldReportWithDetails(DesktopState state)
        {
            return (state == DesktopState.DownloadImage || state == DesktopState.Restore);
        }
        
        private static void DiskSpaceBalloonAndLogWithoutDetails(char driveLetter)
        {
            // A byte count of 0 is passed because no shortfall is computed on this path.
            T.Self.GetSafeNotifier().AnnounceNotEnoughDiskSpace(driveLetter.ToString(), 0, DiskSpaceIssueType.DownloadDiskSpaceIssue);
            const MajorCode adminCode = MajorCode.NOT_ENOUGH_DISK_SPACE;
            const MinorCode techCode = MinorCode.NOT_ENOUGH_DISK_SPACE_TO_COMPLETE_DOWNLOAD;
            string localizedMessage = EventCode.GetDesktopMessage(NotEnoughDiskSpaceMessageId);
            string message = string.Format(localizedMessage, driveLetter.ToString().ToUpper());
            T.Self.GetEventLogger().Log(EventLogEntryType.Warning, adminCode, techCode, message);
        }

        private static void DiskSpaceLogWithRequiredSize(char driveLetter, ulong requiredSizeWithThreshold)
        {
            var totalNeeded = requiredSizeWithThreshold;
            const MajorCode adminCode = MajorCode.NOT_ENOUGH_DISK_SPACE;
            const MinorCode techCode = MinorCode.NOT_ENOUGH_DISK_SPACE_TO_COMPLETE_DOWNLOAD;
            string localizedMessage = EventCode.GetDesktopMessage(NotEnoughDiskSpaceRequiredSizeMessageId);
            string message = string.Format(localizedMessage, driveLetter.ToString().ToUpper(), 
                ToMegabytes(totalNeeded));
            
            T.Self.GetEventLogger().Log(EventLogEntryType.Warning, adminCode, techCode, message);
        }

        private static void DiskSpaceBalloonAndLogWithDetails(char driveLetter, ulong requiredSizeWithThreshold, 
            ulong driveFreeBytes)
        {
            // Cannot underflow, because this method is reached only when free bytes do not exceed
            // the requirement.
            ulong extraBytesRequired = requiredSizeWithThreshold - driveFreeBytes;
            // A non-zero byte figure makes the notifier show the shortfall in the balloon.
            T.Self.GetSafeNotifier().AnnounceNotEnoughDiskSpace(driveLetter.ToString(), extraBytesRequired, DiskSpaceIssueType.DownloadDiskSpaceIssue); 
            const MajorCode adminCode = MajorCode.NOT_ENOUGH_DISK_SPACE;
            const MinorCode techCode = MinorCode.NOT_ENOUGH_DISK_SPACE_TO_COMPLETE_DOWNLOAD;
            string localizedMessage = EventCode.GetDesktopMessage(NotEnoughDiskSpaceBreakdownMessageId);
            // The format arguments are the shortfall, the drive letter, the requirement and the
            // free space, in that order, with each size in whole megabytes.
            string message = string.Format(localizedMessage,
                ToMegabytes(extraBytesRequired),
                driveLetter.ToString().ToUpper(),
                ToMegabytes(requiredSizeWithThreshold),
                ToMegabytes(driveFreeBytes));
            T.Self.GetEventLogger().Log(EventLogEntryType.Warning, adminCode, techCode, message);
        }

        private DownloadFinale()
        {
            container = T.Self.GetContainer();
            marquee = T.Self.GetMarquee();
            desktopService = T.Self.GetDesktopService();
            eventLogger = T.Self.GetEventLogger();
        }

        private void Go(ServerError error)
        {
            // Checked before the error code, so such an error always waits the retry interval,
            // whatever its code.
            if (error.IsBranchReflectorRetryStatus) 
            {
                desktopService.CancelTransferAndConnect(Interval("serverFailureRetryIntervalMs"));
                return;
            }

            switch (error.ErrorCode)
            {
                // These codes only reconnect, with no wait and no state marked.
                case ServerError.Code.CanceledByUser: 
                case ServerError.Code.PartialDiffOutOfSync:
                case ServerError.Code.ArchiveNoLongerAvailable:
                case ServerError.Code.InconsistentReflectorState: 
                    desktopService.CancelTransferAndConnect();
                    break;

                // Also marks a light scan before reconnecting at once.
                case ServerError.Code.StorageCorrupted: 
                    container.MarkLightScan();
                    desktopService.CancelTransferAndConnect();
                    break;

                // Records the throttling on the marquee and waits the retry interval before
                // reconnecting.
                case ServerError.Code.ThresholdExceeded:
                    marquee.WasThrottledByServer = true;
                    desktopService.CancelTransferAndConnect(Interval("serverFailureRetryIntervalMs"));
                    break;

                case ServerError.Code.IncorrectManifestData:
                    HandleIncorrectManifestData();
                    break;

                case ServerError.Code.SignatureMismatchError:
                    // The cast throws InvalidCastException if an error with this code is not a
                    // SignatureMismatchError. The same holds for the NotEnoughDiskSpaceError cast
                    // below.
                    HandleSignatureMismatchError((SignatureMismatchError)error);
                    break;

                case ServerError.Code.Timeout:
                case ServerError.Code.RemoteStorageNotAvailable:
                    desktopService.CancelTransferAndConnect(Interval("serverFailureRetryIntervalMs"));
                    break;

                case ServerError.Code.NotEnoughDiskSpace:
                    HandleNotEnoughDiskSpace((NotEnoughDiskSpaceError)error);
                    break;

                case ServerError.Code.CannotEncryptFile:
                    HandleCannotEncryptFile();
                    break;

                default:
                    HandleUnknownError(error);
                    break;
            }
        }

        /// <summary>
        /// Marks a light scan and a failure and creates a log capsule before reconnecting without a
        /// wait.
        /// </summary>
        private void HandleIncorrectManifestData()
        {
            container.MarkLightScan();
            container.MarkFailure();
            T.Self.CreateLogCapsule();
            desktopService.CancelTransferAndConnect();
        }

        /// <summary>
        /// The mismatched paths are queued as modifications with no deletions, their last-uploaded
        /// records are cleared and they are blacklisted in the signature map. Only then is the
        /// failure marked and the transfer reconnected.
        /// </summary>
        private void HandleSignatureMismatchError(SignatureMismatchError error)
        {
            string[] paths = GetMismatchPaths(error);
            InsertSignatureMismatchHints(paths);
            T.Self.GetSignatureMap().AddToBlackList(paths);

            container.MarkLightScan();
            container.MarkFailure();
            T.Self.CreateLogCapsule();
            desktopService.CancelTransferAndConnect();
        }

        private void InsertSignatureMismatchHints(string[] paths)
        {
            logger.InfoFormat("InsertSignatureMismatchHints: {0}", string.Join(", ", paths));
            IEnumerable<string> deletionsPath = null;
            T.Self.GetModificationMailbox().Add(paths, deletionsPath);
            T.Self.GetPstLore().ClearLastUploaded(paths);
        }

        static string[] GetMismatchPaths(SignatureMismatchError error)
        {
            List<string> list = new List<string>();
            foreach (SignatureMismatchInfo mismatchInfo in error.Mismatches)
            {
                list.Add(mismatchInfo.Path);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Divides by 1024 twice and prints with no decimals in the invariant culture. Example:
        /// 1887437 bytes is about 1.8 MB and prints as "2 MB".
        /// </summary>
        private static string ToMegabytes(ulong bytes)
        {
            const int SIZE_OF_KILOBYTE = 1024;
            double kiloBytes = ((double)bytes / SIZE_OF_KILOBYTE);
            double megaBytes = (kiloBytes / SIZE_OF_KILOBYTE);
            return megaBytes.ToString("F0", CultureInfo.InvariantCulture) + " MB";
        }

        private void HandleNotEnoughDiskSpace(NotEnoughDiskSpaceError error)
        {
            // The marquee's current state is passed on; it decides whether the report includes
            // details.
            T.Self.ReportNotEnoughDiskSpace(error, marquee.State);
            desktopService.CancelTransferAndConnect(Interval("notEnoughDiskSpaceIntervalMs"));
        }

        private void HandleCannotEncryptFile()
        {
            string message = EventCode.GetDesktopMessage(CannotEncryptFileMessageId);
            eventLogger.Log(EventLogEntryType.Warning, MajorCode.FAILED_TO_ENCRYPT_FILE, MinorCode.NONE, message);
            // The abort uses the container's pending base image, pending layers and machine
            // version. Its error callback only logs.
            T.Self.GetAgent().AbortDownload(marquee.CurrentDownloadType, CreateEndPointImageInfo(container.ServerCvd), 
                message, OnAbortDownloadIgnore);
            desktopService.CancelTransferAndConnect();
        }

        private static EndPointImageInfo CreateEndPointImageInfo(PvdInfo pvdInfo)
        {
            return new EndPointImageInfo(pvdInfo.PendingBaseImageIdentifier,
                                             pvdInfo.PendingLayers,
                                             pvdInfo.MachineVersion);
        }

        private void OnAbortDownloadIgnore(ServerError error)
        {
            logger.InfoFormat("OnAbortDownloadIgnore error = {0}", error);  
        }

        /// <summary>
        /// Marks a failure and a light scan, logs the error's text as a warning, then reconnects
        /// without waiting.
        /// </summary>
        private void HandleUnknownError(ServerError error)
        {
            container.MarkFailure();
            container.MarkLightScan();
            eventLogger.Log(EventLogEntryType.Warning, MajorCode.FAILED_TO_DOWNLOAD, MinorCode.NONE, error.ToString());
            desktopService.CancelTransferAndConnect();
        }

        /// <summary>
        /// Reads an integer setting by key. Callers pass the keys of the waits handed to
        /// CancelTransferAndConnect.
        /// </summary>
        private int Interval(string keyName)
        {
            return T.Self.GetConfiguration().GetConfigInt(keyName);
        }
    }
}
