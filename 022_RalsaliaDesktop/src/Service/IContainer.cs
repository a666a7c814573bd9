/*
 * Declares the container contract. It holds local, server and restored PVD info, the connected and
 * last server ids, upload-completion and refresh flags, the policy, its volumes and the PVD
 * manifest. It also covers startup, scan and failure marks, persisted announcements, commit flags
 * and the next commit operation. Accessors reach the characteristics fetcher, the gofer, image
 * info and deployment parameters.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Service
{
    public interface IContainer
    {
        /// <summary>
        /// LocalCvd and ServerCvd are read-only through this interface. RestoredServerCvd can be
        /// assigned by any caller that holds the interface.
        /// </summary>
        PvdInfo LocalCvd { get; }
        PvdInfo ServerCvd { get; }
        PvdInfo RestoredServerCvd { get; set; }
        string ConnectedServerId { get; set; }
        string LastServerId { get; }

        bool FinishedDynamicSetUpload { get; set; }
        bool FinishedLoginSetUpload { get; set; }
        bool ShouldRefreshCvd { get; set; }
        DesktopPolicy Policy { get; }
        ICollection<string> PolicyVolumes { get; }
        EndPointImageInfo CurrentEndPointImageInfo { get; }
        IContainerCharacteristicsFetcher CharacteristicsFetcher { get; }
        IStreamingManifest PvdManifest { get; }

        bool AfterBoot { get; }
        bool LightScanMode { get; }
        void SetLightScanMode();
        bool InStartup { get; }
        void FinishedStartup();
        void CleanPvdState();
        void ForgetCurrentBaseImage();
        void ClearStreamingModeIfNeeded();
        void SaveLocalPvd();
        void SaveAsLocalPvd(PvdInfo cvdInfo);
        void FinishUpload();
        void MarkLightScan();
        void MarkFullScan();
        void MarkFailure();
        void ResetFailureCounter();
        /// <summary>
        /// UpdateServerPvd reports its outcome only as a returned ServerError value.
        /// </summary>
        ServerError UpdateServerPvd();
        void AnnouncePersistently(Announcement announcement, string details);
        /// <summary>
        /// As with any out parameters, an implementation must assign announcement and details on
        /// every normal return, so callers receive values even when the result is false.
        /// </summary>
        bool GetPersistedAnnouncement(out Announcement announcement, out string details);
        void RemovePersistedAnnouncement();
        void CleanCommitFlags();

        bool ShouldCommitBaseImage { get; }
        bool ShouldCommitRestore { get; }
        bool ShouldCommitRestoreUserData { get; }
        bool ShouldCommitDriverLibrary { get; }
        bool ShouldCommit { get; }
        /// <summary>
        /// NextCommitOperation is nullable, so callers must handle null as a state of its own
        /// alongside the ShouldCommit flags.
        /// </summary>
        CommitOperation? NextCommitOperation { get; }
        void SetCommitDriverLibrary();
        IGofer Gofer { get; }
        /// <summary>
        /// Neither images-info array has a setter here. SaveActualImagesInfo, which takes a BiInfo
        /// array, is the only declared write path for the images info.
        /// </summary>
        BiInfo[] ActualImagesInfo { get; }
        BiInfo[] PendingImagesInfo { get; }
        void SaveActualImagesInfo(BiInfo[] biInfo);

        bool HasNetworkComponentUpdate { get; }
        void Abort(bool graceful);
        void MarkLayersWarmup();
        IDeployImageOperationParams DeployImageOperationParams { get; }

        bool ShouldDownloadAppOnly();
    }
}
