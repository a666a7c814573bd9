/*
 * Fills signatures into manifest nodes, reading through a VSS file system. Files get a data
 * signature, a size and a meta signature, while directories and volumes get only a meta signature.
 * Nodes that already hold a non-empty signature are skipped. A failure on a node is logged,
 * checked against the snapshot and recorded as a foul instead of propagating, so a pass over many
 * nodes continues. Hard-linked files are computed once: after a file is filled, its other link
 * paths are remembered, and later nodes at those paths copy its values.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Resources;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.T;
using Ralsalia.Agent;

namespace Ralsalia.Desktop.Service
{
    public class SignatureReader
    {
        private readonly IVssFileSystem vssFileSystem = Self.CreateVssFileSystem(Self.CreateNativeFileOpenerForSignatures());
        private readonly IVssSnapshot vssSnapshot;
        private readonly IHardLinkSteward hardLinkSteward;
        private readonly IProgressToken progressToken;
        private readonly ILazyScanLore lazyScanLore = Self.CreateLazyScanLore();
        private readonly IPstLore pstLore = Self.GetPstLore();
        /// <summary>
        /// Maps a not-yet-visited hard link path, matched case-insensitively, to the entry already
        /// filled for the same file.
        /// </summary>
        private readonly Dictionary<string, FileEntry> hardLinkCache = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(SignatureReader));

        public SignatureReader(IHardLinkSteward hardLinkSteward)
        {
            vssSnapshot = Self.GetVssSnapshot();
            this.hardLinkSteward = hardLinkSteward;
            progressToken = Self.GetMarquee().ProgressToken;
        }

        /// <summary>
        /// Node types other than file, directory and volume are ignored.
        /// </summary>
        public void PopulateNode(ManifestNode node)
        {
            switch (node.Type)
            {
                case EntryType.File:
                    PopulateFile((FileEntry) node);
                    break;
                case EntryType.Directory:
                    PopulateDirectory((DirectoryEntry) node);
                    break;
                case EntryType.Volume:
                    PopulateVolume((VolumeEntry) node);
                    break;
            }
        }

        private void PopulateVolume(VolumeEntry volume)
        {
            if (!volume.MetaSignature.Equals(Signature.EmptySignature))
                return;
            SafeFillVolumeSignature(volume);
        }

        /// <summary>
        /// Any exception ends here, so the volume keeps an empty meta signature; the path is
        /// validated against the snapshot and recorded as a foul before the pass continues.
        /// </summary>
        private void SafeFillVolumeSignature(VolumeEntry volume)
        {
            try
            {
                FillVolumeSignature(volume);
            }
            catch (Exception exc)
            {
                logger.WarnFormat("SafeFillVolumeSignature: failed on {0}, error {1}", volume.Path, exc.Message);
                vssSnapshot.Validate(volume.Path);
                LogDirectoryError(volume.Path, exc.Message);
                Self.GetFoulSnitch().RememberFileFoul(volume.Path, exc);
            }
        }

        private void FillVolumeSignature(VolumeEntry volume)
        {
            // Only the first character of the name is used, followed by a colon, so a name such as
            // C or C:\ becomes C:. An empty name throws, and SafeFillVolumeSignature catches it.
            var volumeName = volume.Name[0] + ":";
            volume.MetaSignature = Self.CalculateMetaSignature(vssFileSystem, volumeName);
        }

        private void PopulateDirectory(DirectoryEntry dirEntry)
        {
            if (!dirEntry.MetaSignature.Equals(Signature.EmptySignature))
                return;
            SafeFillDirSignature(dirEntry);
        }

        private void SafeFillDirSignature(DirectoryEntry dirEntry)
        {
            try
            {
                FillDirSignature(dirEntry);
            }
            catch (Exception exc)
            {
                logger.WarnFormat("SafeFillDirSignature: failed on {0}, error {1}", dirEntry.Path, exc.Message);
                vssSnapshot.Validate(dirEntry.Path);
                LogDirectoryError(dirEntry.Path, exc.Message);
                Self.GetFoulSnitch().RememberFileFoul(dirEntry.Path, exc);
            }
        }

        private void LogDirectoryError(string path, string message)
        {
            logger.WarnFormat("Failed to process directory {0} Message: {1}", path, message);
        }

        private void FillDirSignature(DirectoryEntry dirEntry)
        {
            // EFS user info is queried through the snapshot-translated path, only for encrypted
            // directories, before the meta signature is computed.
            if (EfsUtils.IsEncryptedNode(dirEntry))
            {
                dirEntry.EfsInfo =
                    Self.QueryEfsUsers(vssFileSystem.TranslatePath(dirEntry.Path));
            }
            dirEntry.MetaSignature = Self.CalculateMetaSignature(vssFileSystem, dirEntry.Path);
        }

        private void PopulateFile(FileEntry fileEntry)
        {
            // The byte count is saved first and then set to the saved value plus the file size, so
            // anything the calculation adds in between is replaced; 1000 before and a 300-byte
            // file give 1300. Size is read afterwards, so it is the value just filled or copied,
            // and a skipped or failed file still counts its current size.
            var oldProgressByteCount = progressToken.ByteCount;
            // The hard-link cache is checked before the empty-signature test, so a cache hit
            // replaces values even on an entry that already had signatures.
            if (FillFromHardlinkCache(fileEntry))
            {
                // was taken from hardlink cache, no need to calc
            }
            else if (fileEntry.DataSignature.Equals(Signature.EmptySignature))
            {
                SafeFillFileSignatures(fileEntry);
            }
            progressToken.ByteCount = oldProgressByteCount + (ulong) fileEntry.Size;
        }

        private void SafeFillFileSignatures(FileEntry fileEntry)
        {
            try
            {
                FillFileSignatures(fileEntry);
            }
            catch (CancelException)
            {
                logger.InfoFormat("Cancel was caught in {0}", fileEntry.Path);
            }
            catch (Exception exc)
            {
                // Other failures, including the EFS policy exception, leave the remaining
                // signatures unset and are recorded as fouls.
                logger.WarnFormat("SafeFillFileSignatures: failed on {0}, error {1}", fileEntry.Path, exc.Message);
                vssSnapshot.Validate(fileEntry.Path);
                LogFileError(fileEntry.Path, exc.Message);
                Self.GetFoulSnitch().RememberFileFoul(fileEntry.Path, exc);
            }
        }

        private void LogFileError(string path, string message)
        {
            logger.WarnFormat("Failed to process file {0} Message: {1}", path, message);
        }

        private string GetMessage(DesktopMessageCode code)
        {
            // The code is cast to int and then widened to long for the lookup.
            return EventCode.GetDesktopMessage((long) (int) code);
        }

        private void CheckEfsPolicy(FileEntry fileEntry)
        {
            // When the policy does not protect EFS files, an encrypted file fails here with
            // EFSFileException, which SafeFillFileSignatures records as a foul.
            if (!Self.GetContainer().Policy.Configuration.ProtectEfsFiles &&
                EfsUtils.IsEncryptedNode(fileEntry))
            {
                var msg = GetMessage(DesktopMessageCode.MULTIPLE_FILE_ERRORS_SKIPPING_EFS);
                var desc = GetMessage(DesktopMessageCode.MULTIPLE_FILE_ERRORS_EFS_NOT_SUPPORTED_BY_POLICY);
                throw new Ralsalia.Common.Exceptions.EFSFileException(msg, new Exception(desc));
            }
        }

        private void FillFileSignatures(FileEntry fileEntry)
        {
            CheckEfsPolicy(fileEntry);
            // Files excluded by the lazy-scan or PST rules get both signatures reset to empty
            // instead of computed, and their hard links are not remembered.
            if (ShouldSkipPath(fileEntry))
            {
                logger.TraceFormat("Resetting signatures for irrelevant file {0}", fileEntry.Path);
                fileEntry.DataSignature = Signature.EmptySignature;
                fileEntry.MetaSignature = Signature.EmptySignature;
                return;
            }
            if (EfsUtils.IsEncryptedNode(fileEntry))
            {
                fileEntry.EfsInfo =
                    Self.QueryEfsUsers(vssFileSystem.TranslatePath(fileEntry.Path));
            }
            logger.VerboseFormat("Calculating file signatures for {0}", fileEntry.Path);
            // When the signature map has no entry, the size comes from the data calculation; when
            // the map supplies the signature, the entry's existing size is kept.
            var dataInfo = CalculateDataSignatureWithSigMap(fileEntry);
            fileEntry.DataSignature = dataInfo.DataSignature;
            fileEntry.Size = dataInfo.Size;
            fileEntry.MetaSignature = Self.CalculateMetaSignature(vssFileSystem, fileEntry.Path);
            // Hard links are remembered only after every signature has been set without an
            // exception.
            RememberHardlinks(fileEntry);
        }

        private FileDataInfo CalculateDataSignatureWithSigMap(FileEntry fileEntry)
        {
            var fileDataInfo = TryToGetFileDataInfoFromSigMap(fileEntry);
            if (fileDataInfo != null)
                return fileDataInfo;
            return Self.CalculateDataSignatureAndSize(vssFileSystem, fileEntry.Path);
        }

        private FileDataInfo TryToGetFileDataInfoFromSigMap(FileEntry fileEntry)
        {
            var signatureMap = Self.GetSignatureMap();
            // A null result means the map holds no signature for this entry, and the data must be
            // read from the snapshot.
            var fileDataSig = signatureMap.GetDataSignatureForFile(fileEntry);
            if (fileDataSig == null)
                return null;
            return new FileDataInfo(fileDataSig.Value, fileEntry.Size);
        }

        private void RememberHardlinks(FileEntry fileEntry)
        {
            // The steward is queried with a lower-cased path. The entry's own path is excluded by
            // a case-insensitive compare, so only its other names enter the cache, and a later
            // file listing the same alias overwrites the earlier mapping.
            IEnumerable<string> hardLinks = hardLinkSteward.GetHardLinks(fileEntry.Path.ToLowerInvariant());
            foreach (var hardLink in hardLinks)
            {
                if (string.Compare(hardLink, fileEntry.Path, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    hardLinkCache[hardLink] = fileEntry;
                }
            }
        }

        private bool FillFromHardlinkCache(FileEntry fileEntry)
        {
            var path = fileEntry.Path;
            if (!hardLinkCache.ContainsKey(path))
            {
                return false;
            }
            // The key is removed once used, so each alias is filled from the cache at most once.
            var hardLinkSource = hardLinkCache[path];
            hardLinkCache.Remove(path);
            CopyNode(hardLinkSource, fileEntry);
            return true;
        }

        /// <summary>
        /// Copies both signatures, the size, the attributes and both timestamps from the
        /// already-filled entry.
        /// </summary>
        private void CopyNode(FileEntry source, FileEntry target)
        {
            target.DataSignature = source.DataSignature;
            target.MetaSignature = source.MetaSignature;
            target.Size = source.Size;
            target.Attributes = source.Attributes;
            target.ModifyTime = source.ModifyTime;
            target.CreateTime = source.CreateTime;
        }

        /// <summary>
        /// True when either the lazy-scan rules or the PST rules say the file should not be
        /// scanned.
        /// </summary>
        private bool ShouldSkipPath(FileEntry fileEntry)
        {
            return lazyScanLore.ShouldNotScan(fileEntry) ||
                pstLore.ShouldNotScan(fileEntry.Path);
        }
    }
}
