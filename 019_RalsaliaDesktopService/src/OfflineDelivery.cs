/*
 * Delivers a file that has finished streaming. When the streaming-area copy of a manifest file
 * node still carries the Offline attribute, Deliver stamps the node's attributes and times on it
 * and opens it for delete-on-close. It then applies the same attributes to every other hard link
 * of that file, or only to the target path on OS major version 5 or below. When the streaming copy
 * is not offline, only a target path that is itself offline gets its attributes set. All calls on
 * one instance run one at a time under a single lock object, and any exception becomes a warning
 * event plus a streaming-request log line instead of reaching the caller.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.ServiceProcess;
using Microsoft.Win32.SafeHandles;
using Ralsalia.Common.Manifest;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Win32Interop;
using static Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
    public class OfflineDelivery
    {
        /// <summary>
        /// Desired access passed when opening the streaming-area file in OpenFileDeleteOnClose;
        /// link targets are opened with write-attributes access only.
        /// </summary>
        private const uint FileAllAccess = 0x1F01FF;
        /// <summary>
        /// The cast gives all bits set; IsOffline compares GetFileAttributes results against it and
        /// treats a match as not offline, so a missing or unreadable path never counts as offline.
        /// </summary>
        private const System.IO.FileAttributes InvalidFileAttributes = (System.IO.FileAttributes)(-1);

        private readonly ILogger logger = LogFactory.GetLogger(typeof(OfflineDelivery));
        /// <summary>
        /// Shared by every Deliver call on this instance, so deliveries never overlap.
        /// </summary>
        private object theLock = new object();
        private IWin32FileSystem win32FileSystem = Self.GetWin32FileSystem();
        private IEventLogger eventLogger = Self.GetEventLogger();
        /// <summary>
        /// Map a manifest path into the streaming area and into the CVD staging folder, built from
        /// the PathLore suffixes StreamingArea\ and StagingArea\CVD\.
        /// </summary>
        private IPathTranslator streamingPathTranslator = Self.CreateSkeletonPathTranslator(PathLore.StreamingAreaPathSuffix);
        private IPathTranslator stagingPathTranslator = Self.CreateSkeletonPathTranslator(PathLore.CvdStagingAreaPath);

        public void Deliver(ManifestNode node, bool targetInStaging)
        {
            // Runs before the lock is taken, so this check is not serialized with other
            // deliveries.
            Self.GetQuitEvent().CheckQuitEvent();

            using (Self.CreateSynchronizer(theLock))
            {
                SafeUnlockedDeliver(node, targetInStaging);
            }
        }

        private void SafeUnlockedDeliver(ManifestNode node, bool targetInStaging)
        {
            try
            {
                UnlockedDeliver(node, targetInStaging);
            }
            catch(Exception e)
            {
                // Every exception type lands here, including a Win32Exception from opening the
                // streaming file and a NullReferenceException from a null node; it is reported to
                // the event log and the streaming-request log and not rethrown.
                eventLogger.Log(
                    EventLogEntryType.Warning,
                    EventCodes.MajorCode.STREAMING_ERROR, 
                    EventCodes.MinorCode.STREAMING_FAILED_TO_DELIVER_FILE, 
                    string.Format("File: {0} Message: {1}", GetNodePathOrEmpty(node), e.Message));
                Self.LogStreamingRequest("Failed to deliver {0}, message: {1}", GetNodePathOrEmpty(node), e.Message);
            }
        }

        /// <summary>
        /// Needed only on the error path, where node may be null because UnlockedDeliver
        /// dereferences it without a check.
        /// </summary>
        private string GetNodePathOrEmpty(ManifestNode node)
        {
            if (node == null)
            {
                return String.Empty;
            }

            return node.Path;
        }

        private void UnlockedDeliver(ManifestNode node, bool targetInStaging)
        {
            logger.TraceFormat("UnlockedDeliver: {0}, targetInStaging: {1}", node.Path, targetInStaging);
            // Directories and any other non-file entries are ignored without error.
            if (node.Type != EntryType.File)
            {
                return;
            }

            var streamingPath = streamingPathTranslator.TranslatePath(node.Path);
            // With targetInStaging false the target is the node's logical path itself; with true
            // it is that path translated into StagingArea\CVD\.
            var targetPath = TargetPath(node.Path, targetInStaging);

            // The Offline bit on the streaming-area copy picks the branch: when it is clear or the
            // attributes cannot be read, nothing is delivered from the streaming area and only the
            // target is checked.
            if (!IsOffline(streamingPath))
            {
                logger.TraceFormat("UnlockedDeliver: {0} !IsOffline({1}), calling SetTargetAttributesIfNeeded({2})",
                    node.Path, streamingPath, targetPath);
                SetTargetAttributesIfNeeded(targetPath, node);
                return;
            }

            logger.TraceFormat("UnlockedDeliver: {0} calling FinalizeEncryptionStatus({1})", node.Path, streamingPath);
            // Takes the streaming path, the node and the catalog's certificate bundle map, and
            // runs before the streaming file is opened below.
            Self.FinalizeEncryptionStatus(
                streamingPath, node, Self.GetManifestCatalog().RestoreIngredients.CertificateBundleMap);

            ICollection<string> targets;
            // Sharing mode 0 denies any other open of the file while this handle lives, and
            // delete-on-close removes the streaming-area name when the using block disposes it;
            // other hard links keep the data.
            using (var handle = OpenFileDeleteOnClose(streamingPath))
            {
                var rawHandle = handle.DangerousGetHandle();
                logger.TraceFormat("UnlockedDeliver: {0} calling SetFileAttributesByHandle({1},{2},{3})",
                    node.Path, node.Attributes, node.CreateTime, node.ModifyTime);
                win32FileSystem.SetFileAttributesByHandle(
                    rawHandle, node.Attributes, node.CreateTime, node.ModifyTime);
                // Targets are gathered while the handle is still open because GetHardLinks works
                // from this handle.
                targets = CollectSetAttributesTargets(streamingPath, targetPath, rawHandle);
            }

            // Runs after the handle is closed, because its exclusive sharing mode would make
            // opening another link to the same file fail while it was open.
            SafeSetFileAttributesForLinks(targets, node);
        }

        private ICollection<string> CollectSetAttributesTargets(
            string path, string targetPath, IntPtr handle)
        {
            logger.TraceFormat("UnlockedDeliver: CollectSetAttributesTargets({0},{1})",
                path, targetPath);
            // On OS major version 5 or lower hard links are not enumerated, and only the computed
            // target path receives attributes.
            if (IsXp())
            {
                return new string[] { targetPath };
            }

            // Every name of the file on the streaming path's volume, the streaming path included.
            var hardLinks = win32FileSystem.GetHardLinks(
                                    handle, PathUtils.PathVolumeLetter(path));
            var result = new List<string>(hardLinks);
            // Drops the streaming-area name, which is deleted on close and already has the
            // attributes.
            result.Remove(path);
            return result;
        }


        /// <summary>
        /// Each target is tried on its own; a Win32Exception on one is logged and the remaining
        /// targets still run.
        /// </summary>
        private void SafeSetFileAttributesForLinks(ICollection<string> targets, ManifestNode node)
        {
            logger.TraceFormat( "UnlockedDeliver: SafeSetFileAttributesForLinks({0})", node.Path);
            foreach (var target in targets)
            {
                logger.TraceFormat( "UnlockedDeliver: SafeSetFileAttributes({0})", target);
                SafeSetFileAttributes(target, node);
            }
        }

        private void SetTargetAttributesIfNeeded(string targetPath, ManifestNode node)
        {
            // A target whose attributes cannot be read counts as not offline and is left
            // untouched.
            if (!IsOffline(targetPath))
            {
                logger.TraceFormat("UnlockedDeliver: {0} !IsOffline({1})", node.Path, targetPath);
                return;
            }

            logger.TraceFormat("UnlockedDeliver: {0} calling SafeSetFileAttributes({1})", node.Path, targetPath);
            SafeSetFileAttributes(targetPath, node);
        }

        private string TargetPath(string logicalPath, bool targetInStaging)
        {
            if (!targetInStaging)
            {
                return logicalPath;
            }

            return stagingPathTranslator.TranslatePath(logicalPath);
        }

        private bool IsOffline(string path)
        {
            var attr = win32FileSystem.GetFileAttributes(path);
            if (attr == InvalidFileAttributes)
            {
                return false;
            }

            return (attr & System.IO.FileAttributes.Offline) != 0;
        }

        private SafeFileHandle OpenFileDeleteOnClose(string path)
        {
            logger.TraceFormat("UnlockedDeliver: calling CreateFile({0})", path);
            return win32FileSystem.CreateFile(
                    path,
                    FileAllAccess,
                    0,
                    IntPtr.Zero,
                    IoCtlTypes.OPEN_EXISTING,
                    IoCtlTypes.FILE_FLAG_BACKUP_SEMANTICS |
                        IoCtlTypes.FILE_FLAG_DELETE_ON_CLOSE
                );
        }

        /// <summary>
        /// Only Win32Exception is caught and logged; any other exception reaches
        /// SafeUnlockedDeliver and ends that delivery.
        /// </summary>
        private void SafeSetFileAttributes(string path, ManifestNode node)
        {
            try
            {
                SetFileAttributes(path, node);
            }
            catch (Win32Exception e)
            {
                logger.WarnFormat("Failed setting attributes for path={0} (node.Path={1}) : {2}",
                    path, node.Path, e.Message);
            }
        }

        private void SetFileAttributes(string path, ManifestNode node)
        {
            using (var handle = OpenFileForSetAttributes(path))
            {
                win32FileSystem.SetFileAttributesByHandle(
                    handle.DangerousGetHandle(), node.Attributes, node.CreateTime, node.ModifyTime);
            }
        }

        /// <summary>
        /// Asks only for attribute-write access and shares read, write and delete, so files that
        /// other handles hold open can still be opened.
        /// </summary>
        private SafeFileHandle OpenFileForSetAttributes(string path)
        {
            return win32FileSystem.CreateFile(
                    path,
                    IoCtlTypes.FILE_WRITE_ATTRIBUTES,
                    IoCtlTypes.FILE_SHARE_READ | IoCtlTypes.FILE_SHARE_WRITE | IoCtlTypes.FILE_SHARE_DELETE,
                    IntPtr.Zero,
                    IoCtlTypes.OPEN_EXISTING,
                    IoCtlTypes.FILE_FLAG_BACKUP_SEMANTICS
                );
        }

        private bool IsXp()
        {
            // Any major version of 5 or lower counts here.
            return Self.GetOsVersion().Version.Major <= 5;
        }
    }
}
