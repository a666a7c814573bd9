namespace Ralsalia.Desktop.Notification
{
    using System;
    using System.Threading;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Desktop.Common;

    /// <summary>
    /// Drives the window that restores one file or folder: asks the time machine for the archives
    /// (or uses the one given), the item's version in the chosen archive, then restores it, moving
    /// the downloaded copy to the place the user picked. Started from the shell (no parent), it
    /// holds the file-restore lock; started from the recycle bin, it disables that window until it
    /// closes.
    /// </summary>
    public class SingleFileRestoreLogic : ISingleFileRestoreLogic, ITimeMachineCallback
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(SingleFileRestoreLogic));

        private readonly string path;
        private readonly bool isFile;
        private readonly IParentForm parent;
        private readonly bool ownsLock;
        private readonly ISingleFileRestoreGui gui;
        private readonly ITimeMachineProxy timeMachine;
        private Timer progressTimer;
        private string destination;

        public SingleFileRestoreLogic(string path, bool isFile, IParentForm parent, ArchiveItem item)
        {
            this.path = path;
            this.isFile = isFile;
            this.parent = parent;
            logger.InfoFormat("Start single {0} restore of {1}", isFile ? "file" : "directory", path);
            if (parent == null)
            {
                if (!T.Self.GrabFileRestoreLock())
                {
                    logger.Info("Another file restore is running");
                    return;
                }

                ownsLock = true;
            }
            else
            {
                parent.Disable();
            }

            this.gui = T.Self.CreateSingleFileRestoreGui(path, isFile, this);
            this.timeMachine = T.Self.CreateTimeMachine(this);
            if (item != null)
            {
                this.gui.SetArchives(new[] { item });
                return;
            }

            try
            {
                this.timeMachine.GetArchives();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to get archive list ({0})", e);
                this.gui.FailInitialize(NotifyResources.ServiceIsDownMessage);
            }
        }

        public void GetSingleFileVersion(ImageVersion archive)
        {
            try
            {
                this.timeMachine.GetFileVersions(T.Self.GetCurrentUserSid(), this.path, this.isFile, archive);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to get file versions ({0})", e);
                this.gui.FailInitialize(NotifyResources.ServiceIsDownMessage);
            }
        }

        public void StartRestore(ImageVersion version, string destinationPath)
        {
            this.destination = destinationPath;
            this.gui.StartDownload();
            try
            {
                this.timeMachine.RestoreFile(T.Self.GetCurrentUserSid(), this.path, version, T.Self.GetCurrentProcessId());
                this.progressTimer = T.Self.SetTimer(0, Constants.UpdateTimeMachineProgressIntervalMs, this.UpdateRestoreProgress);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to start restore ({0})", e);
                this.gui.FailDownload(NotifyResources.ServiceIsDownMessage);
            }
        }

        public void CancelRestoreFile()
        {
            T.Self.CancelTimer(this.progressTimer);
            this.timeMachine.CancelRestoreFile();
        }

        public void Close()
        {
            T.Self.CancelTimer(this.progressTimer);
            this.timeMachine.Dispose();
            if (this.parent != null)
            {
                this.parent.Enable();
            }

            if (this.ownsLock)
            {
                T.Self.ReleaseFileRestoreLock();
            }
        }

        public void OnGetArchivesComplete(ArchiveItem[] archives, TimeMachineStatus status)
        {
            logger.InfoFormat("OnGetArchivesComplete: Status: {0}", status);
            if (status.Domain != TimeMachineStatus.ErrorDomain.Success)
            {
                this.gui.FailInitialize(status.ToMessage());
                return;
            }

            this.gui.SetArchives(archives);
        }

        /// <summary>
        /// The item has no version in the archive when the list is empty.
        /// </summary>
        public void OnGetFileVersionsComplete(SingleFileVersion[] versions, TimeMachineStatus status)
        {
            logger.InfoFormat("OnGetFileVersionsComplete: Status: {0}", status);
            if (status.Domain == TimeMachineStatus.ErrorDomain.Success && versions.Length == 0)
            {
                status = TimeMachineStatus.FailedToRetrieveArchivedManifest;
            }

            if (status.Domain != TimeMachineStatus.ErrorDomain.Success)
            {
                this.gui.FailInitialize(status.ToMessage());
                return;
            }

            this.gui.ShowVersion(versions[0]);
        }

        public void OnRestoreFileComplete(string downloadedPath, TimeMachineStatus status)
        {
            logger.InfoFormat("OnRestoreFileComplete: {0} Status: {1}", downloadedPath, status);
            T.Self.CancelTimer(this.progressTimer);
            if (status.Domain != TimeMachineStatus.ErrorDomain.Success)
            {
                this.gui.FailDownload(status.ToMessage());
                return;
            }

            try
            {
                T.Self.MoveFile(downloadedPath, this.destination);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to move {0} to {1} ({2})", downloadedPath, this.destination, e);
                this.gui.FailDownload(e.Message);
                return;
            }

            this.gui.FinishDownload();
            if (this.parent != null)
            {
                this.parent.DownloadCompleted(this.destination, this.isFile);
            }
        }

        public void OnGetDeletedFilesComplete(string[] filePaths, string[] dirPaths, TimeMachineStatus status)
        {
        }

        public void UpdateRestoreProgress()
        {
            try
            {
                this.gui.UpdateProgress(this.timeMachine.GetFileRestoreProgress());
            }
            catch (Exception e)
            {
                logger.WarnFormat("UpdateRestoreProgress caught Exception {0}", e);
            }
        }
    }
}
