/*
 * Supplies data signatures for files from a precomputed manifest, the signature map. A file whose
 * size, modification time and header signature match a stored entry reuses that entry's data
 * signature. A second manifest, the blacklist, lists paths that must never be answered from the
 * map; AddToBlackList extends it and saves it to disk. Both manifests are read lazily once and
 * kept until UnloadSignatureMap, which also logs and resets the hit statistics gathered by each
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices.ComTypes;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using static Ralsalia.Desktop.Common.EventCodes;
using static Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
    public class SignatureMap : ISignatureMap
    {
        #region Public members

        public Signature? GetDataSignatureForFile(FileEntry fileEntry)
        {
            // With the setting off, null is returned before any loading or counting.
            if (!Self.GetConfiguration().GetConfigBool("enableSignatureMap"))
            {
                return null;
            }

            // Counting happens before the blacklist check, so blacklisted files lower the hit
            // rate.
            totalChecked++;
            totalSizeChecked += fileEntry.Size;

            SafeLoadMapsIfNeeded();
            if (IsInBlackList(fileEntry.Path))
            {
                return null;
            }
            // A map that failed to load stays null, and every lookup then returns null.
            return signatureMap == null ? null : LookupSignatureInMap(fileEntry);
        }

        private Signature? LookupSignatureInMap(FileEntry fileEntry)
        {
            ManifestNode node = signatureMap.GetNode(fileEntry.Path);
            if (node == null)
            {
                return null;
            }

            // The node at the file's own path must be a directory entry, and its entries are the
            // candidate file records. Any other node type yields null.
            if (node.Type != EntryType.Directory)
            {
                return null;
            }
            var dirInSigMap = (DirectoryEntry)node;
            Signature? signatureInMap = GetMatchInDirectory(dirInSigMap, fileEntry);
            UpdateStats(signatureInMap, fileEntry);
            return signatureInMap;
        }

                private void UpdateStats(Signature? signatureInMap, FileEntry fileEntry)
        {
            if (signatureInMap != null)
            {
                totalMatched++;
                totalSizeMatched += fileEntry.Size;
            } else
            {
                logger.TraceFormat("Path {0} in map, but no perfect match", fileEntry.Path);
            }
        }

        private bool IsInBlackList(string path)
        {
            return blacklistMap != null && blacklistMap.GetNode(path) != null;
        }

        public void UnloadSignatureMap()
        {
            // For example, 20 matches out of 50 checks log 40.00%. Zero checks log 0 rather than
            // dividing by zero.
            double hitRate = totalChecked == 0 ? 0 : (100.0 * totalMatched) / totalChecked;
            double sizeHitRate = totalSizeChecked == 0 ? 0 : (100.0 * totalSizeMatched) / totalSizeChecked;
            // The byte count is divided by 1,048,576, so 3,145,728 matched bytes log as 3 MBs.
            double GigayoungBytes = totalSizeMatched / (1024.0 * 1024.0);
            logger.DebugFormat("File count hit rate: {0:0.00}%", hitRate);
            logger.DebugFormat("File size hit rate: {0:0.00}% ({1} MBs saved)",
                               sizeHitRate, GigayoungBytes);
            // Clearing the maps and the loaded flag makes the next lookup read both files from
            // disk again.
            signatureMap = null;
            blacklistMap = null;
            totalChecked = 0;
            totalMatched = 0;
            totalSizeChecked = 0;
            totalSizeMatched = 0;
            mapsAreLoaded = false;
        }

        public void AddToBlackList(string[] paths)
        {
            logger.DebugFormat("Blacklisting {0} paths", paths.Length);

            SafeLoadMapsIfNeeded();
            // A missing or unreadable blacklist file starts an empty in-memory blacklist.
            if (blacklistMap == null)
            {
                blacklistMap = new Ralsalia.Common.Manifest.Manifest();
            }

            // Only paths present in the signature map are added, so a missing signature map adds
            // nothing.
            List<string> addedPaths = AddFilesToBlacklistManifestInMemory(paths);
            // Nothing is reported or written when no path qualified.
            if (addedPaths.Count == 0)
            {
                return;
            }
            ReportConflictsToServer(addedPaths);
            // The manifest is written to a .tmp file first and then moved onto the blacklist path.
            string tempPath = BlacklistPath() + ".tmp";
            Self.WriteManifest(blacklistMap, tempPath);
            Self.GetWin32FileSystem().MoveFile(tempPath, BlacklistPath());
        }

        private void ReportConflictsToServer(List<string> addedPaths)
        {
            Self.GetEventLogger().Log(Ralsalia.Common.Events.EventType.Clients, System.Diagnostics.EventLogEntryType.Warning, MajorCode.POSSIBLE_SIGNATURE_MAP_CONFLICT, MinorCode.POSSIBLE_SIGNATURE_MAP_CONFLICT_FILES_ADDED_TO_BLACKLIST, string.Join(", ", addedPaths.ToArray()));
        }

        private List<string> AddFilesToBlacklistManifestInMemory(string[] paths)
        {
            var addedPaths = new List<string>();
            foreach (string path in paths)
            {
                // Paths the signature map doesn't know are skipped, as are paths ending in a
                // backslash or colon, such as drive roots.
                if (signatureMap != null && signatureMap.GetNode(path) != null &&
                    !path.EndsWith("\\") && !path.EndsWith(":"))
                {
                    try
                    {
                        ManifestHelper.AddFileToManifest(blacklistMap, path);
                        addedPaths.Add(path);
                        logger.WarnFormat("Path {0} added to blacklist.", path);
                    }
                    catch (Exception e)
                    {
                        logger.WarnFormat("Couldn't add path {0} to blacklist: {1}", path, e.Message);
                    }
                }
            }
            return addedPaths;
        }

        #endregion

        #region Private members
        private readonly ILogger logger = LogFactory.GetLogger(typeof(SignatureMap));
        /// <summary>
        /// Number of leading bytes hashed to compare against an entry's MetaSignature.
        /// </summary>
        private const long HeaderLength = 4096;
        private IManifest signatureMap;
        private IManifest blacklistMap;
        private uint totalMatched;
        private uint totalChecked;
        private long totalSizeChecked;
        private long totalSizeMatched;
        /// <summary>
        /// Set after the first load attempt even if both reads failed, so failed reads are not
        /// retried until UnloadSignatureMap.
        /// </summary>
        private bool mapsAreLoaded;

        private Signature? GetMatchInDirectory(DirectoryEntry dirInSigMap, FileEntry fileEntry)
        {
            // This value is shared by ref across candidates, so the file header is hashed at most
            // once per lookup. Hashing happens only after a candidate passes the size and time
            // checks. A failed read leaves the value null, and the read is retried for the next
            // passing candidate.
            Signature? headerSignature = null;
            foreach (FileEntry fileInSigMap in dirInSigMap.Entries)
            {
                if (IsMatch(fileInSigMap, fileEntry, ref headerSignature))
                {
                    // The first matching candidate wins; later entries are not examined.
                    return fileInSigMap.DataSignature;
                }
            }
            return null;
        }

        private bool IsMatch(FileEntry fileInSigMap, FileEntry fileEntry, ref Signature? fileHeaderSignature)
        {
            // The cheap size and timestamp tests come first, so the file is opened only for
            // plausible candidates.
            if (fileInSigMap.Size != fileEntry.Size)
            {
                return false;
            }

            if (!IsSameFileTime(fileInSigMap.ModifyTime, fileEntry.ModifyTime))
            {
                return false;
            }

            if (fileHeaderSignature == null)
            {
                fileHeaderSignature = CalculateFileHeaderSignature(fileEntry.Path);
            }
            
            if (fileHeaderSignature == null)
            {
                return false;
            }

            Signature signatureInMap = fileInSigMap.MetaSignature;
            // The stored MetaSignature is compared with the hash of the current file's first
            // HeaderLength bytes.
            if (!signatureInMap.Equals(fileHeaderSignature))
            {
                return false;
            }

            logger.VerboseFormat("Found signature in signature map. Path: {0} Size: {1} Modify Time High: {2} Modify Time Low: {3} Header: {4}",
                fileEntry.Path, fileEntry.Size, fileEntry.ModifyTime.dwHighDateTime, fileEntry.ModifyTime.dwLowDateTime, fileHeaderSignature);
            return true;
        }

        private Signature? CalculateFileHeaderSignature(string path)
        {
            // The header is read through a newly created VSS file system. A null stream gives a
            // null signature, which IsMatch treats as no match.
            IVssFileSystem opener = Self.CreateVssFileSystem();
            using (IFileStream fileStream = opener.OpenFileRead(new FileProperties { path = path }))
            {
                return fileStream == null ? null : (Signature?)Self.CalculateSignature(fileStream, HeaderLength);
            }
        }

       
        private bool IsSameFileTime(FILETIME left, FILETIME right)
        {
            // Both 32-bit halves must be equal; small time differences are not tolerated.
            return left.dwHighDateTime == right.dwHighDateTime && left.dwLowDateTime == right.dwLowDateTime;
        }

        private void SafeLoadMapsIfNeeded()
        {
            if (mapsAreLoaded) return;

            // Only a missing signature map is warned about; a missing blacklist stays silent.
            SafeReadMapIfNeeded(SignatureMapPath(), ref signatureMap, true);
            SafeReadMapIfNeeded(BlacklistPath(), ref blacklistMap, false);
            mapsAreLoaded = true;
        }

        private string SignatureMapPath()
        {
            string cachePath = Self.GetPathLore().GetPath(SpecialPath.ManifestCachePath);
            return PathUtils.FullPath(cachePath, "SignatureMap.bin");
        }
        private string BlacklistPath()
        {
            string workFilesDir = Self.GetPathLore().GetPath(SpecialPath.AgentWorkDir);
            return PathUtils.FullPath(workFilesDir, "SignatureMapBlacklist.bin");
        }

        private void SafeReadMapIfNeeded(string mapPath, ref IManifest map, bool warnIfMissing)
        {
            try
            {
                // A manifest that is already present is not read again.
                if (map != null) return;
                map = Self.ReadManifest(mapPath);
            }
            catch (Exception e)
            {
                string warning = string.Format(
                      CultureInfo.InvariantCulture,
                      "Can't read map from path {0}: {1}", mapPath, e.Message);
                // On failure the map keeps its previous value, which is null on a first load.
                if (warnIfMissing)
                {
                    logger.WarnFormat("{0}", warning);
                }
            }
        }
        #endregion
    }
}
