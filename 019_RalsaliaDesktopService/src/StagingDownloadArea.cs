/*
 * Keeps a local staging copy of a download up to date. It tells the downloader which file data and
 * metadata are still needed by comparing signatures against what already sits at the translated
 * staging path. It then fills that area in one of three ways: copying content from the VSS
 * snapshot, creating offline placeholder files that are hard-linked into a second tree rooted at
 * "StreamingArea\\", or applying metadata read from the snapshot. Manifest paths are mapped to
 * staging locations through the skeleton file creator and to snapshot sources through the VSS file
 * system. Whenever a placeholder is created or an existing staged file is taken as one, its file
 * index goes into the offline file map and the cached signatures for that path are cleared in both
 * the staging and streaming file systems. When an item finishes downloading, the manifest node's
 * attributes and times are applied, and prefetch items are also added as file coronation
 * candidates.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Tee;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Serves both staging interfaces; shouldDisseminate decides whether directory metadata checks
    /// go to the metadata disseminator or are compared like files.
    /// </summary>
    public class StagingDownloadArea : IStagingDownloadArea, IStagingArea
    {
        /// <summary>
        /// Maps manifest paths to staging paths and creates directories and metadata there; it also
        /// backs skeletonOpener, so signature calculations read from the same staging tree.
        /// </summary>
        private readonly ISkeletonFileCreator stagingAreaCreator;
        /// <summary>
        /// Gives the second location of each offline placeholder, which is hard-linked to the
        /// staging file.
        /// </summary>
        private readonly IPathTranslator streamingPathTranslator;

        private readonly ILogger logger = LogFactory.GetLogger(typeof(StagingDownloadArea));
        private readonly IFileOpener skeletonOpener;
        private readonly IVssFileSystem vssFileSystem = T.Self.CreateVssFileSystem();
        private readonly IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        private readonly IWin32Security win32Security = T.Self.GetWin32Security();
        private readonly IRegistryPrep registryPrep = T.Self.GetRegistryPrep();
        /// <summary>
        /// Set only by the six-argument constructor and otherwise left at its default; it is handed
        /// to the file coronation with each completed prefetch item.
        /// </summary>
        private readonly ImageInfo imageInfo;
        /// <summary>
        /// Supplies the encryption decision for copied and offline files and the node whose
        /// attributes and times are applied on completion; completed items without a node here are
        /// skipped.
        /// </summary>
        private readonly IManifest prefetchManifest;
        /// <summary>
        /// May be null, in which case no path counts as streaming and manifest attributes are
        /// applied unchanged.
        /// </summary>
        private readonly IManifest streamingManifest;

        /// <summary>
        /// Obtained once in the constructor and passed to every directory created for offline
        /// files.
        /// </summary>
        private IntPtr leastSecurityAttributes;
        private bool shouldDisseminate;
        private ICertificateStore certificateStore;

        private IFileCoronation fileCoronation = T.Self.GetFileCoronation();
        private IOfflineFileMap offlineFileMap = T.Self.GetOfflineFileMap();

        /// <summary>
        /// The skeleton opener is built from the given creator, so signatures are read from the
        /// same staging tree that TranslatePath points into.
        /// </summary>
        public StagingDownloadArea(ISkeletonFileCreator creator, bool shouldDisseminate, IManifest prefetchManifest, IManifest streamingManifest, ICertificateStore certificateStore)
        {
            this.shouldDisseminate = shouldDisseminate;
            stagingAreaCreator = creator;
            leastSecurityAttributes = win32Security.GetLeastSecurityAttributes();
            streamingPathTranslator = T.Self.CreateSkeletonPathTranslator("StreamingArea\\");
            skeletonOpener = T.Self.CreateSkeletonFileOpener(stagingAreaCreator);
            this.certificateStore = certificateStore;
            this.prefetchManifest = prefetchManifest;
            this.streamingManifest = streamingManifest;
        }

        public StagingDownloadArea(ISkeletonFileCreator creator, bool shouldDisseminate, ImageInfo imageInfo, IManifest prefetchManifest, IManifest streamingManifest, ICertificateStore certificateStore) : 
            this(creator, shouldDisseminate, prefetchManifest, streamingManifest, certificateStore)
        {
            this.imageInfo = imageInfo;
        }

        public long GetFileSize(string path)
        {
            string stagingPath = stagingAreaCreator.TranslatePath(path);
            long result = win32FileSystem.GetFileSize(stagingPath);
            logger.TraceFormat("GetFileSize(path={0}) returns {1}", path, result);
            return result;
        }

        /// <summary>
        /// Returns true when the staging file is missing, or when its recalculated data signature
        /// differs from dataSignature or cannot be computed; size only appears in the log.
        /// </summary>
        public bool NeedsFileData(string path, Signature dataSignature, long size)
        {
            string stagingPath = stagingAreaCreator.TranslatePath(path);
            if (!win32FileSystem.FileExists(stagingPath))
            {
                logger.TraceFormat("NeedsFileData(path={0}, dataSignature={1}, size={2}) returns true as file {3} does not exist", path, dataSignature, size, stagingPath);
                return true;
            }

            bool result = MatchExists(path, dataSignature);
            logger.TraceFormat("NeedsFileData(path={0}, dataSignature={1}, size={2}) returns {3}", path, dataSignature, size, !result);
            return !result;
        }

        /// <summary>
        /// Any exception while reading the staged file counts as a mismatch, so the caller asks for
        /// the data again instead of failing.
        /// </summary>
        private bool MatchExists(string path, Signature dataSignature)
        {
            try
            {
                Signature currentDataSignature = T.Self.CalculateDataSignatureAndSize(skeletonOpener, path).DataSignature;
                return currentDataSignature.Equals(dataSignature);
            }
            catch (Exception e)
            {
                logger.InfoFormat("Failed to CalculateDataSignatureAndSize(path={0}, dataSignature={1}) returns false. error:{2}", path, dataSignature, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks with Exists rather than FileExists, and NeedsDirMetadata falls back to this
        /// method for directories. Unlike MatchExists, an exception from CalculateMetaSignature is
        /// not caught and reaches the caller.
        /// </summary>
        public bool NeedsFileMetadata(string path, Signature metaSignature)
        {
            string stagingPath = stagingAreaCreator.TranslatePath(path);
            if (!win32FileSystem.Exists(stagingPath))
            {
                logger.TraceFormat("NeedsFileMetadata(path={0}, metaSignature={1}) returns true as file {2} does not exist", path, metaSignature, stagingPath);
                return true;
            }

            Signature existingMetaSignature = T.Self.CalculateMetaSignature(skeletonOpener, path);
            bool result = existingMetaSignature.Equals(metaSignature);
            logger.TraceFormat("NeedsFileMetadata(path={0}, metaSignature={1}) stagingPath={2} returns {3}: expected:{4} current:{5}", path, metaSignature, stagingPath, !result, metaSignature, existingMetaSignature);
            return !result;
        }

        /// <summary>
        /// With dissemination on, the disseminator alone decides; otherwise the directory's
        /// metadata signature at the staging path is compared as for a file.
        /// </summary>
        public bool NeedsDirMetadata(string path, Signature metaSignature)
        {
            if (shouldDisseminate)
            {
                var retval = T.Self.GetMetaDataDisseminator().NeedsDirMetadata(path, metaSignature);
                logger.TraceFormat("NeedsDirMetadata (path={0}, sig={1}) disseminator returned {2}.", path, metaSignature, retval);

                return retval;
            }

            return NeedsFileMetadata(path, metaSignature);
        }

        public bool HaveEnoughDiskspace(char driveLetter, long requiredSize)
        {
            return T.Self.HaveEnoughDiskSpace(driveLetter, requiredSize);
        }

        /// <summary>
        /// An existing staged file is kept as the placeholder: its index is recorded, the cached
        /// signatures in the staging and streaming file systems are cleared, and false is returned.
        /// A missing file returns true, telling the caller a placeholder is still needed.
        /// </summary>
        public bool NeedsOfflineFile(string path, long size)
        {
            var stagingPath = stagingAreaCreator.TranslatePath(path);

            var realPath = stagingPath;
            var realPathExists = win32FileSystem.FileExists(realPath);

            if (!realPathExists)
                return true;
            
            offlineFileMap.Add(path, GetFileIndex(realPath));
            ClearCacheEntry(Ralsalia.Common.Constants.CvdStagingAreaFileSystemId, path);
            ClearCacheEntry(Service.Constants.StreamingAreaFileSystemId, path);
            return false;
        }

        /// <summary>
        /// Order matters. Parent directories are created in both trees and any old files are
        /// deleted before caches are cleared. The new file is created at the staging path, its
        /// index is recorded, and only then is it hard-linked to the streaming path, so both names
        /// refer to the file whose index was stored.
        /// </summary>
        public void CreateOfflineFile(string path, long fileSize)
        {
            logger.TraceFormat("CreateOfflineFile (path={0}, size={1})", path, fileSize);
            var realPath = stagingAreaCreator.TranslatePath(path);
            var streamingPath = streamingPathTranslator.TranslatePath(path);
            CreateDirectoryWithSecurity(Ralsalia.Common.PathUtils.DirName(realPath));
            CreateDirectoryWithSecurity(Ralsalia.Common.PathUtils.DirName(streamingPath));
            win32FileSystem.DeleteAfterClearingAttributesForWrite(realPath);
            win32FileSystem.DeleteAfterClearingAttributesForWrite(streamingPath);

            ClearCacheEntry(Ralsalia.Common.Constants.CvdStagingAreaFileSystemId, path);
            ClearCacheEntry(Service.Constants.StreamingAreaFileSystemId, path);

            var node = prefetchManifest.GetNode(path);
            // Takes the encrypted path only when a system EFS hash is configured and EfsUtils
            // marks the node as encrypted.
            if (ShouldEncryptOfflineFile(node))
                CreateEncryptedOfflineFile(realPath, fileSize);
            else
                win32FileSystem.CreateEmptyFile(realPath, 0x2000000u, fileSize);
            offlineFileMap.Add(path, GetFileIndex(realPath));
            win32FileSystem.MakeHardLink(realPath, streamingPath);
        }

        /// <summary>
        /// Drops both the data and the meta signature entries so neither stale value is reused.
        /// </summary>
        private void ClearCacheEntry(FileSystemId fileSystemId, string path)
        {
            GetFileInfoCache().ClearDataEntry(fileSystemId, path);
            GetFileInfoCache().ClearMetaEntry(fileSystemId, path);
        }

        private bool ShouldEncryptOfflineFile(ManifestNode node)
        {
            // An empty or null hash returns false before the node is examined.
            if (string.IsNullOrEmpty(certificateStore.SystemEfsHash))
                return false;

            return Desktop.Common.EfsUtils.IsEncryptedNode(node);
        }

        /// <summary>
        /// Creates the placeholder with a different attribute value than the plain case. It then
        /// adds the LocalSystem SID to the EFS file, using the certificate whose thumbprint is the
        /// Base64-decoded SystemEfsHash; a malformed hash makes Convert.FromBase64String throw a
        /// FormatException.
        /// </summary>
        private void CreateEncryptedOfflineFile(string realPath, long fileSize)
        {
            win32FileSystem.CreateEmptyFile(realPath, 0x2004000u, fileSize);

            SecurityIdentifier systemUserSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var thumbPrint = Convert.FromBase64String(certificateStore.SystemEfsHash);
            var certificate = certificateStore.GetRawCertificate(systemUserSid, thumbPrint);
            T.Self.AddUserToEfsFile(realPath, systemUserSid, certificate);
        }

        /// <summary>
        /// Only the file index from GetHardLinkInfo is kept; the volume serial, attributes and
        /// times are discarded.
        /// </summary>
        private long GetFileIndex(string realPath)
        {
            long fileIndex;
            int volumeSerialNumber;
            FileAttributes fileAttributes;
            FILETIME creationTime, lastWriteTime;
            win32FileSystem.GetHardLinkInfo(realPath, out fileIndex, out volumeSerialNumber, out fileAttributes,
                out creationTime, out lastWriteTime);
            return fileIndex;
        }

        private void CreateDirectoryWithSecurity(string skeletonPath)
        {
            win32FileSystem.CreateDirectory(skeletonPath, leastSecurityAttributes);
        }

        public CreationResult PreserveData(string path, Signature dataSignature)
        {
            return PreserveData(new FileProperties() { path = path, signature = dataSignature });
        }

        /// <summary>
        /// Copies content from the VSS snapshot into staging: the parent directory is created
        /// first, the old staging file is deleted, the content is copied and then encrypted if the
        /// manifest says so. The return value is Copied in every case, and failures surface as
        /// exceptions.
        /// </summary>
        public CreationResult PreserveData(FileProperties properties)
        {
            logger.TraceFormat("PreserveData {0}", properties.path);
            string realPath = stagingAreaCreator.TranslatePath(properties.path);
            stagingAreaCreator.CreateDirectory(new FileProperties() { path = Ralsalia.Common.PathUtils.DirName(properties.path) }); //needed in case dir is requested before the file
            string path = vssFileSystem.TranslatePath(properties.path);

            win32FileSystem.DeleteAfterClearingAttributesForWrite(realPath);
            win32FileSystem.CopyFileContent(path, realPath, true);
            // Encryption runs after the copy and applies to the staging file, looked up by the
            // manifest path.
            EncryptIfNeeded(properties.path, realPath);

            return CreationResult.Copied;
        }

        private void EncryptIfNeeded(string manifestPath, string dstPath)
        {
            var node = prefetchManifest.GetNode(manifestPath);
            if (T.Self.ShouldEncryptFile(node))
                EncryptFile(dstPath);
        }

        /// <summary>
        /// A Win32Exception is rethrown as CantEncryptFileException carrying the path; other
        /// exceptions pass through unchanged.
        /// </summary>
        private void EncryptFile(string path)
        {
            try
            {
                win32FileSystem.EncryptFile(path);
                logger.VerboseFormat("Encrypting file after Clone (path={0})", path);
            }
            catch (Win32Exception ex)
            {
                throw new CantEncryptFileException(string.Format("Failed to encrypt {0}", path), ex);
            }
        }

        /// <summary>
        /// Reads metadata from the snapshot and writes it onto the staging entry through the
        /// creator; unlike PreserveDirMeta, it creates nothing first.
        /// </summary>
        public void PreserveFileMeta(string path, Signature metaSignature)
        {
            logger.TraceFormat("PreserveFileMeta {0}", path);
            MetaData metadata = GetMetaData(path, metaSignature);
            SetMetadata(path, metadata);
        }

        public bool NeedsPreserveFileMeta(string path)
        {
            return true;
        }

        public MetaData GetMetaData(string path, Signature metaSignature)
        {
            logger.TraceFormat("GetMetadata {0}", path);
            return vssFileSystem.GetMetadata(new FileProperties() { path = path });
        }

        /// <summary>
        /// Metadata is read before the directory is created and applied after it, so the staging
        /// directory exists when SetMetadata runs.
        /// </summary>
        public void PreserveDirMeta(string path, Signature metaSignature)
        {
            logger.TraceFormat("PreserveDirMeta {0}", path);
            MetaData metadata = GetMetaData(path, metaSignature);
            stagingAreaCreator.CreateDirectory(new FileProperties() { path = path });
            SetMetadata(path, metadata);
        }

        private void SetMetadata(string path, MetaData metadata)
        {
            stagingAreaCreator.SetMetadata(new FileProperties() { path = path }, metadata);
        }

        /// <summary>
        /// The signature cache is fetched from the agent on every call instead of being held in a
        /// field.
        /// </summary>
        private IFileInfoCache GetFileInfoCache()
        {
            return T.Self.GetAgent().GetSignatureCache();
        }

        /// <summary>
        /// If registry prep reports it has handled the item, nothing else happens. Otherwise, items
        /// absent from the prefetch manifest are skipped, and present ones become coronation
        /// candidates before their attributes and times are set.
        /// </summary>
        public void OnDownloadPrefetchItemComplete(string realPath)
        {
            if (registryPrep.OnDownloadItemComplete(realPath))
                return;

            var stagingPath = stagingAreaCreator.TranslatePath(realPath);
            logger.TraceFormat("OnDownloadPrefetchItemComplete realPath={0} stagingPath={1}", realPath, stagingPath);
            
            var node = prefetchManifest.GetNode(realPath);
            if (node == null)
            {
                logger.DebugFormat("Completed item not in prefetch manifest, skipping.");
                return;
            }

            fileCoronation.AddCandidate(node, stagingPath, imageInfo);
            SetFileInformation(realPath, stagingPath, node);
        }

        /// <summary>
        /// Same as the prefetch completion but without registry prep or coronation. Afterwards the
        /// cached signatures for the path in the file restore file system are cleared, so they are
        /// recomputed after the attributes and times have changed.
        /// </summary>
        public void OnDownloadFileRestoreItemComplete(string realPath)
        {
            var stagingPath = stagingAreaCreator.TranslatePath(realPath);
            logger.TraceFormat("OnDownloadFileRestoreItemComplete realPath={0} stagingPath={1}", realPath, stagingPath);
            
            var node = prefetchManifest.GetNode(realPath);
            if (node == null)
            {
                logger.DebugFormat("Completed item not in prefetch manifest, skipping.");
                return;
            }
            
            SetFileInformation(realPath, stagingPath, node);

            ClearCacheEntry(Service.Constants.FileRestoreAreaFileSystemId, realPath);
        }

        /// <summary>
        /// Encryption status is finalized only for nodes whose content is not offline. The
        /// attributes then pass through FixedAttributes and are set together with the node's
        /// creation and modification times.
        /// </summary>
        private void SetFileInformation(string realPath, string stagingPath, ManifestNode node)
        {
            var attributes = node.Attributes;
            attributes = FixedAttributes(attributes, realPath);
            if (!node.IsContentOffline())
                T.Self.FinalizeEncryptionStatus(stagingPath, node, certificateStore);
            T.Self.GetWin32FileSystem().SetFileInformation(stagingPath, attributes, node.CreateTime, node.ModifyTime);
        }

        private FileAttributes FixedAttributes(FileAttributes attributes, string path)
        {
            if (!InStreamingManifest(path))
                return attributes;
            // & binds before |, so this is the attributes without ReadOnly plus Offline; for
            // example, ReadOnly|Archive becomes Archive|Offline.
            return attributes & ~(FileAttributes.ReadOnly) | FileAttributes.Offline;
        }

        /// <summary>
        /// Only file entries count; a directory node in the streaming manifest gives false.
        /// </summary>
        private bool InStreamingManifest(string path)
        {
            if (streamingManifest == null)
                return false;

            var node = streamingManifest.GetNode(path);
            return node != null && node.Type == EntryType.File;
        }

        public void PrintIoStatistics()
        {
        }
    }
}
