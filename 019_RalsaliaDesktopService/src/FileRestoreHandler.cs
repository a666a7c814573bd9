/*
 * Finishes one file-level restore once the agent reports the result of its transfer. On success it
 * re-applies EFS encryption to the restored directories listed in the manifest, writes a success
 * entry to the event log, and reports success. On failure it reports the server status instead.
 * Either way, the restore-area cache entries for the path are cleared before the caller's callback
 * receives the translated path. Callback and encryption errors are logged and never propagate back
 * to the agent.
 */
using System;
using System.Diagnostics;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Service
{
    public class FileRestoreHandler : IFileRestoreHandler
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(FileRestoreHandler));

        private IPathLore pathLore = T.Self.GetPathLore();
        /// <summary>
        /// Maps restored paths into the "FileRestoreArea\\" skeleton area, both for encryption
        /// targets and for the path handed to the callback.
        /// </summary>
        private IPathTranslator pathTranslator = T.Self.CreateSkeletonPathTranslator("FileRestoreArea\\");

        private ITimeMachineCallback callback;
        private IAutoResetEvent callingThreadEvent;
        private string path;
        private ImageVersion version;
        private IStreamingManifest manifest;
        private ICertificateStore certificateStore;

        public FileRestoreHandler(ITimeMachineCallback callback, IAutoResetEvent callingThreadEvent, string path,
            ImageVersion version, IStreamingManifest manifest, ICertificateStore certificateStore)
        {
            this.callback = callback;
            this.callingThreadEvent = callingThreadEvent;
            this.path = path;
            this.version = version;
            this.manifest = manifest;
            this.certificateStore = certificateStore;
        }

        public void OnRestoreFileComplete(ServerError status)
        {
            logger.DebugFormat("OnRestoreFileComplete status: {0}", status);
            // The waiting caller's event is released first, before any encryption or callback work
            // on this thread.
            callingThreadEvent.Set();

            if (!status.IsSuccess)
            {
                CompleteRequest(TimeMachineStatus.CreateServerStatus(status));
                return;
            }

            // Every manifest node is visited. EncryptDirectoryIfNeeded acts only on encrypted
            // directories and contains its own failures, so one failure does not stop the walk.
            T.Self.VisitManifest(manifest, EncryptDirectoryIfNeeded);

            T.Self.GetEventLogger().Log(EventLogEntryType.Information, EventCodes.MajorCode.FILE_LEVEL_RESTORE,
                                        EventCodes.MinorCode.FILE_LEVEL_RESTORE_COMPLETED_SUCCESSFULLY,
                                        "");

            CompleteRequest(TimeMachineStatus.CreateSuccessStatus());
        }

        private void CompleteRequest(TimeMachineStatus status)
        {
            try
            {
                // Stale entries must be removed before the callback runs, so that the caller's
                // next read does not see the previous restore's results.
                ClearCacheForPath(path);
                callback.OnRestoreFileComplete(TranslatePath(path), status);
                logger.InfoFormat("Restore completed for path {0} version {1} with status {2}.", path, version, status);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to invoke callback for path {0} version {1} status {2} with exception: {3}",
                    path, version, status, ex);
            }
        }

        /// <summary>
        /// In the meta cache we maintain the data even when the server does not respond, 
        /// because this data is also our persistent data from previous explicit synchrnoization.
        /// However, in our case the cache of the restore area contains the results of a previous
        /// call to the restore operation, and those results were not persistant. So, lets clear
        /// the current version entries before we write the new updated data
        /// </summary>
        private void ClearCacheForPath(string path)
        {
            var fileInfoCache = GetFileInfoCache();

            fileInfoCache.ClearDataEntry(Constants.FileRestoreAreaFileSystemId, path);
            fileInfoCache.ClearMetaEntry(Constants.FileRestoreAreaFileSystemId, path);
        }

        private IFileInfoCache GetFileInfoCache()
        {
            return T.Self.GetAgent().GetSignatureCache();
        }

        private string TranslatePath(string path)
        {
            return pathTranslator.TranslatePath(path);
        }

        public void EncryptDirectoryIfNeeded(ManifestNode node)
        {
            try
            {
                if (!EfsUtils.IsEncryptedDirectory(node))
                {
                    return;
                }

                var translatedPath = TranslatePath(node.Path);
                T.Self.GetWin32FileSystem().EncryptFile(translatedPath);
                // Encryption is applied to the translated path in the restore area, not to the
                // archived node path.
                T.Self.FinalizeEncryptionStatus(translatedPath, node, certificateStore);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to encrypt directory: {0} Message: {1}", node.Path, ex.Message);
            }
        }
    }
}
