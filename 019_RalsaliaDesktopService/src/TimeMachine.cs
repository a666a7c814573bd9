/*
 * Serves version listings, single-file restores, the archive list and deleted-file searches to
 * clients, answering them through an ITimeMachineCallback channel instead of return values. Each
 * long request fetches the caller's callback channel while still inside the incoming call, then
 * starts a thread that stores the arguments in fields and runs the work. A restore goes
 * RestoreFile, SafeRestoreFileThread, RestoreFileThread and then AgentRestoreFile, which builds a
 * signed download manifest, starts the agent's file-level restore and blocks until an event is
 * signalled. Progress and cancel calls work on the token and recycler objects that the most recent
 * request left in fields.
 */
using System;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.FileSystem;
using Ralsalia.Agent;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// A single instance serves every client. Request arguments and callback channels are kept in
    /// fields that the worker threads set and read under a lock per request kind, so requests of
    /// the same kind run one at a time.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class TimeMachine : ITimeMachine
    {
        readonly ILogger logger = LogFactory.GetLogger(typeof(TimeMachine));

        /// <summary>
        /// The getVersions fields are filled inside getVersionsLock just before
        /// GetFileVersionsThread reads them, so each worker sees its own request's arguments.
        /// </summary>
        private string getVersionsPath;
        private bool getVersionsIsFile;
        private string getVersionsUserSid;
        /// <summary>
        /// The restore fields follow the same rule under restoreLock and are read by
        /// RestoreFileThread and by the error path of SafeRestoreFileThread.
        /// </summary>
        private string restoreFilePath;
        private string restoreUserSid;
        private ImageVersion restoreFileArchiveVersion;
        private int restoreFileNotifierPid;
        private ITimeMachineCallback getVersionsCallback;
        private ImageVersion getVersionsArchive;
        private ITimeMachineCallback restoreFileCallback;
        /// <summary>
        /// Assigned by AgentRestoreFile and never cleared, so after a restore ends progress still
        /// reports the last transfer; it is read without taking restoreLock.
        /// </summary>
        private IProgressToken fileRestoreProgressToken;
        private IProgressToken recyclerProgressToken;
        private IFileRestoreHandler fileRestoreHandler;
        /// <summary>
        /// Holds only the most recent recycler, because each GetDeletedFiles call replaces it;
        /// CancelGetDeletedFiles therefore cancels only that one.
        /// </summary>
        private IRecycler recycler;
        private readonly object getVersionsLock = new object();
        private readonly object restoreLock = new object();

        private ISkeletonFileCreator GetSkeletonFileCreator(IManifest manifest)
        {
            // The configuration flag is read on every restore, so a change takes effect on the
            // next restore without restarting.
            if (T.Self.GetConfiguration().GetConfigBool("intraPstDedup"))
            {
                return CreateSkeletonFileCreatorWithPstSupport(manifest);
            }
            return CreateSkeletonFileCreator(manifest);
        }

        private ISkeletonFileCreator CreateSkeletonFileCreator(IManifest manifest)
        {
            // Both creator variants use a path translator rooted at "FileRestoreArea\\", no
            // throttling, the file restore area's file system id and the machine SID.
            return T.Self.CreateSkeletonFileCreator(T.Self.CreateSkeletonPathTranslator("FileRestoreArea\\"),
                                                    ThrottlingOptions.DontThrottle,
                                                    Constants.FileRestoreAreaFileSystemId,
                                                    false,
                                                    false,
                                                    manifest,
                                                    T.Self.GetMachineSid());
        }

        private ISkeletonFileCreator CreateSkeletonFileCreatorWithPstSupport(IManifest manifest)
        {
            // The part map list is fetched again by name on every restore that uses this variant.
            var pstPartMapList = T.Self.CreateGofer().GetCvdObject<System.Collections.Generic.List<PathAndPstPartInfo>>("pstPartMap.xml");
            return new SkeletonFileCreatorWithPstSupport(T.Self.CreateSkeletonPathTranslator("FileRestoreArea\\"),
                                                         ThrottlingOptions.DontThrottle,
                                                         Constants.FileRestoreAreaFileSystemId,
                                                         false,
                                                         false,
                                                         manifest,
                                                         T.Self.GetMachineSid(),
                                                         pstPartMapList);
        }


        public void GetFileVersions(String userSid, String path, bool isFile, ImageVersion archive)
        {
            logger.InfoFormat("GetFileVersions {0}, {1}, {2}, {3}", userSid, path, isFile, archive);
            // The channel is fetched here on the calling thread, and the worker reaches it only
            // through the closure.
            var callback = T.Self.GetNonSafeCallbackChannel<ITimeMachineCallback>();

            var t = T.Self.CreateThread(() =>
            {
                // The lock is taken inside the new thread, so this call returns at once.
                // Concurrent requests wait on the lock and overwrite the fields only after the
                // previous request has sent its callback.
                lock (getVersionsLock)
                {
                    getVersionsPath = path;
                    getVersionsIsFile = isFile;
                    getVersionsCallback = callback;
                    getVersionsArchive = archive;
                    getVersionsUserSid = userSid;
                    SafeGetFileVersionsThread();
                }
            });
            t.Start();
        }

        public void SafeGetFileVersionsThread()
        {
            logger.Debug("SafeGetFileVersionsThread");
            try
            {
                GetFileVersionsThread();
            }
            catch (Exception ex)
            {
                // Failures of the archivist are already reported through the callback. Only
                // exceptions thrown by the callback calls themselves reach this point, and they
                // are logged, not retried.
                logger.WarnFormat("GetFileVersionsThread caught Exception " + ex);
            }
        }

        private void GetFileVersionsThread()
        {
            SingleFileVersion[] svs;
            try
            {
                var archivist = T.Self.CreateArchivist();
                svs = archivist.GetFileVersions(getVersionsUserSid, getVersionsPath, getVersionsIsFile, getVersionsArchive);
            }
            catch (Exception ex)
            {
                // On failure the client receives a null version array together with a status built
                // from the exception.
                getVersionsCallback.OnGetFileVersionsComplete(null, TimeMachineStatus.CreateClientStatus(ex));
                return;
            }
            getVersionsCallback.OnGetFileVersionsComplete(svs, TimeMachineStatus.CreateSuccessStatus());
        }

        public void RestoreFile(string userSid, string path, ImageVersion archiveVersion, int notifierPid)
        {
            logger.InfoFormat("RestoreFile path = {0}, version = {1} notifierPid = {2}", path, archiveVersion, notifierPid);

            var callback = T.Self.GetNonSafeCallbackChannel<ITimeMachineCallback>();

            var t = T.Self.CreateThread(() =>
            {
                lock (restoreLock)
                {
                    restoreUserSid = userSid;
                    restoreFilePath = path;
                    restoreFileArchiveVersion = archiveVersion;
                    restoreFileNotifierPid = notifierPid;
                    restoreFileCallback = callback;
                    // RestoreFileThread blocks until the agent restore completes, so the lock
                    // stays held for the whole restore and a second RestoreFile waits behind it.
                    SafeRestoreFileThread();
                }
            });
            t.Start();
        }

        public void SafeRestoreFileThread()
        {
            logger.Debug("SafeRestoreFileThread");
            try
            {
                RestoreFileThread();
            }
            catch(Exception ex)
            {
                // Exceptions from building, signing or running the restore end up here and are
                // reported to the client. The inner catch keeps a failing callback channel from
                // throwing out of the worker thread.
                logger.WarnFormat("SafeRestoreFileThread caught Exception " + ex);
                try
                {
                    restoreFileCallback.OnRestoreFileComplete(restoreFilePath, TimeMachineStatus.CreateClientStatus(ex));
                }
                catch (Exception callbackEx)
                {
                    logger.WarnFormat("OnRestoreFileComplete failed " + callbackEx);
                }
            }
        }

        private void RestoreFileThread()
        {
            T.Self.AnnounceSecondaryPid(restoreFileNotifierPid);
            var manifest = T.Self.CreateArchivist().CreateDownloadManifest(restoreUserSid, restoreFilePath, restoreFileArchiveVersion);
            // With no manifest, no restore starts; the client gets the
            // FailedToRetrieveArchivedManifest status and no progress token is created.
            if (manifest == null)
            {
                restoreFileCallback.OnRestoreFileComplete(restoreFilePath, TimeMachineStatus.FailedToRetrieveArchivedManifest);
                return;
            }
            // The manifest is signed before it is logged and handed to the agent, so both use the
            // signed form.
            manifest.SignManifest();
            T.Self.LogManifestWithTimestamp(manifest, "RestoreFile");
            AgentRestoreFile(manifest, restoreFileCallback, restoreFilePath, restoreFileArchiveVersion);
        }

        public void CancelRestoreFile()
        {
            // No token exists before the first restore starts, so cancelling then has no effect;
            // errors from cancelling are only logged.
            if (fileRestoreProgressToken == null) return;
            try {
                fileRestoreProgressToken.CancelTransfer(CancelSource.Undefined);
            }
            catch (Exception ex) {
                logger.WarnFormat("Failed to cancel trasfer, error {0}", ex);
            }
        }

        public TimeMachineProgress GetFileRestoreProgress()
        {
            // Reports all zeros until a restore has produced a progress token.
            if (fileRestoreProgressToken == null)
            {
                return EmptyTimeMachineProgress();
            }

            TimeMachineProgress progress;
            progress.currentBytes = fileRestoreProgressToken.ByteCount;
            progress.totalBytes = fileRestoreProgressToken.TotalBytes;
            progress.currentFiles = fileRestoreProgressToken.FileCount;
            progress.totalFiles = fileRestoreProgressToken.TotalFiles;
            return progress;
        }

        private TimeMachineProgress EmptyTimeMachineProgress()
        {
            TimeMachineProgress progress;
            progress.currentBytes = 0;
            progress.totalBytes = 0;
            progress.currentFiles = 0;
            progress.totalFiles = 0;
            return progress;
        }

        public TimeMachineProgress GetDeletedFilesProgress()
        {
            // A local copy keeps the null check and the reads on the same token even if
            // GetDeletedFiles replaces the field meanwhile.
            var pt = this.recyclerProgressToken;
            if (pt == null)
            {
                return EmptyTimeMachineProgress();
            }

            TimeMachineProgress progress;
            progress.currentBytes = pt.ByteCount;
            progress.totalBytes = pt.TotalBytes;
            // File counts are always zero here; deleted-file progress is reported in bytes only.
            progress.currentFiles = 0;
            progress.totalFiles = 0;
            return progress;
        }

        private void AgentRestoreFile(IManifest manifest, ITimeMachineCallback callback, String path, ImageVersion archiveVersion)
        {
            var agent = T.Self.GetAgent();
            var are = T.Self.CreateEvent();
            ICertificateStore certStore = new EncryptAsUserCertificateStore();
            // The event created above is given to the restore handler, and its
            // OnRestoreFileComplete becomes the agent's completion delegate below.
            fileRestoreHandler = T.Self.CreateFileRestoreHandler(callback, are, path, archiveVersion, manifest, certStore);
            var creator = GetSkeletonFileCreator(manifest);
            // The staging area is created with a null compressed manifest.
            IManifest compressedManifest = null;
            var staging = T.Self.CreateStagingDownloadArea(creator, false, manifest, compressedManifest, certStore);
            bool retainTrimmedDirectory = false;
            // Download areas are trimmed for this manifest before the agent starts; with
            // retainTrimmedDirectory false, the trimmed directory is not kept.
            T.Self.TrimDownloadAreas(manifest, creator, retainTrimmedDirectory);
            fileRestoreProgressToken = agent.FileLevelRestore(manifest, 
                                                              creator, 
                                                              staging, 
                                                              archiveVersion, 
                                                              fileRestoreHandler.OnRestoreFileComplete, 
                                                              staging.OnDownloadFileRestoreItemComplete);
            // A null token means the agent started no restore. The method then returns without
            // waiting, and no callback is sent from this path.
            if (fileRestoreProgressToken == null) 
                return;
            // The total is taken from the manifest's file size, so progress can show how much
            // remains.
            fileRestoreProgressToken.TotalBytes = manifest.TotalFileSize;
            logger.DebugFormat("AgentRestoreFile: RestoreFile invoked, waiting for event signal");
            // A timeout of -1 means no limit: this thread, and restoreLock held by RestoreFile,
            // stay blocked until the event is signalled.
            are.WaitOne(-1);
            logger.DebugFormat("AgentRestoreFile: Event signalled");
        }

        public void GetArchives()
        {
            var container = T.Self.GetContainer();
            var callback = T.Self.GetNonSafeCallbackChannel<ITimeMachineCallback>();

            // This runs synchronously on the calling thread, and a null or empty archive list is
            // both sent as an empty array with a success status.
            if ((container.ServerCvd.Archives == null) ||
                (container.ServerCvd.Archives.Length == 0))
            {
                logger.DebugFormat("GetArchives: archives is null or empty, calling callback");
                callback.OnGetArchivesComplete(new ArchiveItem[0], TimeMachineStatus.CreateSuccessStatus());
            }
            else
            {
                callback.OnGetArchivesComplete(container.ServerCvd.Archives, TimeMachineStatus.CreateSuccessStatus());
            }
        }

        public void GetDeletedFiles(string userSid, string[] directories, ImageVersion archive)
        {
            logger.InfoFormat("GetDeletedFiles called for the following directories: {0} with archive: {1}", AsString(directories), archive);
            // A fresh token replaces the previous one on every call, so GetDeletedFilesProgress
            // follows only the latest search.
            recyclerProgressToken = T.Self.CreateManualProgressToken();

            var timeMachineCallback = T.Self.GetNonSafeCallbackChannel<ITimeMachineCallback>();
            var archivist = T.Self.CreateArchivist();
            recycler = T.Self.CreateRecycler(userSid, directories, timeMachineCallback, recyclerProgressToken, archivist, archive);

            // This method never calls the callback itself. The channel is handed to the recycler,
            // whose Go runs on the new thread.
            var t = T.Self.CreateThread(recycler.Go);
            t.Start();
        }

        public static string AsString(string[] strings)
        {
            // For example, {"a","b"} gives "a,b", an empty array gives an empty string, and null
            // gives the literal text "null".
            if (strings == null) return "null";
            return String.Join(",", strings);
        }

        public void CancelGetDeletedFiles()
        {
            if (recycler == null) return;
            recycler.Cancel();
        }
    }
}
