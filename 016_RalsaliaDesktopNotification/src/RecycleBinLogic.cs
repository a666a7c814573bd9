/*
 * Drives a restore-from-recycle-bin session: Go takes the file restore lock, stores the requested
 * paths and schedules GetArchives through T.Self.Call. The time machine proxy is created with this
 * object as its callback, and it reports archive lists and deleted-file lists through
 * OnGetArchivesComplete and OnGetDeletedFilesComplete, which pass them to the GUI. While a
 * deleted-files request runs, a timer polls its progress into the GUI, and Close stops the timer,
 * cancels the request and releases the lock.
 */
namespace Ralsalia.Desktop.Notification
{
    using System;
    using System.Threading;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Desktop.Common;

    public class RecycleBinLogic : IRecycleBinLogic, ITimeMachineCallback
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RecycleBinLogic));

        private readonly IRecycleBinGui gui;
        private readonly ITimeMachineProxy timeMachine;
        /// <summary>
        /// Set by GetDeletedFiles and cancelled when the deleted-files result arrives or on Close.
        /// </summary>
        private Timer progressTimer;
        /// <summary>
        /// Paths passed to Go, reused by every later GetDeletedFiles call.
        /// </summary>
        private string[] paths;

        public RecycleBinLogic()
        {
            this.gui = T.Self.CreateRecycleBinGui(this);
            this.timeMachine = T.Self.CreateTimeMachine(this);
        }

        /// <summary>
        /// Each string in recyclePaths is a path to a file to specifically restore.
        /// </summary>
        public void Go(string[] recyclePaths)
        {
            this.gui.SetViewArchivedFilesLook(TimeMachineHelper.ShouldViewAllArchivedFiles(recyclePaths));
            logger.InfoFormat("Start specific MirageRecycleBin ({0})", string.Join(",", recyclePaths));
            // If the restore lock can't be taken, the session stops here without loading archives.
            if (!T.Self.GrabFileRestoreLock())
            {
                return;
            }
            // Stored before GetArchives is scheduled, so that later GetDeletedFiles calls have the
            // requested paths.
            this.paths = recyclePaths;
            T.Self.Call(this.GetArchives);
        }

        public void GetArchives()
        {
            logger.Info("Asking time-machine to get archives.");

            try
            {
                this.timeMachine.GetArchives();
                // The GUI is shown once the request is issued, and the archive list reaches it
                // through OnGetArchivesComplete.
                this.gui.ShowGui();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to get archive list ({0})", e.ToString());
                // An exception here is shown to the user as the service-down message instead of
                // being propagated.
                this.gui.FailInitialize(NotifyResources.ServiceIsDownMessage);
            }
        }

        public void GetDeletedFiles(ImageVersion archive)
        {
            logger.Info("Asking time-machine to get deleted files.");

            try
            {
                this.timeMachine.GetDeletedFiles(T.Self.GetCurrentUserSid(), this.paths, archive);
                this.SetProgressTimer();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to get deleted files list ({0})", e.ToString());
                this.gui.FailInitialize(NotifyResources.ServiceIsDownMessage);
            }
        }

        public void Close()
        {
            // Stops progress polling before cancelling the request, then releases the lock taken
            // in Go so another restore can start.
            T.Self.CancelTimer(this.progressTimer);
            this.timeMachine.CancelGetDeletedFiles();
            T.Self.ReleaseFileRestoreLock();
        }

        public static RecycleBinLogic CreateRecycleBin()
        {
            return new RecycleBinLogic();
        }

        public void RestoreDeletedFile(string path, bool isFile, ArchiveItem archive)
        {
            // Hands the single-file restore off with this session's GUI and the chosen archive;
            // this class keeps no state about it.
            T.Self.CreateSingleFileRestoreLogic(path, isFile, this.gui, archive);
        }

        public void OnGetDeletedFilesComplete(string[] filePaths, string[] dirPaths, TimeMachineStatus status)
        {
            logger.InfoFormat("OnGetDeletedFilesComplete: Status: {0}", status);
            // The timer is stopped on every outcome, success or failure, before the result is
            // examined.
            T.Self.CancelTimer(this.progressTimer);
            if (status.Domain != TimeMachineStatus.ErrorDomain.Success)
            {
                this.gui.FailInitialize(status.ToMessage());
                return;
            }
            // A successful request that found no files and no folders is shown as an empty recycle
            // bin instead of an empty list.
            if (0 == filePaths.Length && 0 == dirPaths.Length) {
                this.gui.FailInitialize(NotifyResources.EmptyRecycleBinMessage);
                return;
            }

            logger.InfoFormat("OnGetDeletedFilesComplete: File Paths: {0}, Dir Paths: {1}", JoinPaths(filePaths), JoinPaths(dirPaths));
            this.gui.Initialize(filePaths, dirPaths);
        }

        static private string JoinPaths(string[] recyclePaths)
        {
            return string.Join(",", recyclePaths);
        }

        public void OnGetArchivesComplete(ArchiveItem[] archives, TimeMachineStatus status)
        {
            logger.InfoFormat("OnGetArchivesComplete: Status: {0}", status);
            if (status.Domain != TimeMachineStatus.ErrorDomain.Success)
            {
                this.gui.FailInitialize(status.ToMessage());
                return;
            }

            logger.InfoFormat("OnGetArchivesComplete: Archives: {0}", ArchivesListAsString(archives));
            this.gui.SetArchives(archives);
        }

        static private string ArchivesListAsString(System.Collections.Generic.IEnumerable<ArchiveItem> archives)
        {
            var items = new System.Collections.Generic.List<string>();
            foreach (ArchiveItem i in archives)
            {
                items.Add(string.Format("{0} {1}", i.imageVersion, i.creationTime));
            }
            return string.Join(", ", items.ToArray());
        }

        /// <summary>
        /// The file-version and restore callbacks have empty bodies, because this class acts only
        /// on the archive and deleted-files results.
        /// </summary>
        public void OnGetFileVersionsComplete(SingleFileVersion[] versions, TimeMachineStatus status)
        {
        }

        public void OnRestoreFileComplete(string downloadedPath, TimeMachineStatus status)
        {
        }

        public void UpdateGetDeletedFilesProgress()
        {
            // Runs on each timer tick; an exception is logged and kept inside this method, so a
            // failing poll doesn't escape the timer callback.
            try {
                TimeMachineProgress progress = this.timeMachine.GetDeletedFilesProgress();
                logger.VerboseFormat("UpdateGetDeletedFilesProgress current = {0} total = {1}", progress.currentBytes, progress.totalBytes);
                this.gui.UpdateProgress(progress.currentBytes, progress.totalBytes);
            } catch (Exception e) {
                logger.WarnFormat(@"UpdateGetDeletedFilesProgress caught Exception " + e);
            }
        }

        private void SetProgressTimer()
        {
            // The timer calls UpdateGetDeletedFilesProgress at the 1000 ms period set by
            // UpdateTimeMachineProgressIntervalMs.
            this.progressTimer = T.Self.SetTimer(0, Constants.UpdateTimeMachineProgressIntervalMs, this.UpdateGetDeletedFilesProgress);
        }
    }
}
