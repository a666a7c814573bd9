/*
 * Decides whether a PST file may skip scanning by comparing its current signature with the one
 * recorded at the last upload, and keeps both signature sets on disk. The constructor loads the
 * local and last-uploaded maps, keyed by path regardless of case, from their special paths.
 * ShouldNotScan records each newly computed local signature. FinishUpload then copies the local
 * map into the last-uploaded map and saves it. EvictAndSerialize prunes local entries missing from
 * a manifest, and ClearLastUploaded and Clear drop entries and persist the result.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;
using static Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
    public class PstLore : IPstLore
    {
        private const string PstSuffix = ".pst";
        private readonly ILogger logger = LogFactory.GetLogger(typeof (PstLore));
        /// <summary>
        /// Signatures computed during the current scan; FinishUpload promotes them to
        /// lastUploadedPstSignatures.
        /// </summary>
        private Dictionary<string, Signature> localPstSignatures;
        /// <summary>
        /// Signatures as of the last finished upload, used to decide whether a file is skipped.
        /// </summary>
        private Dictionary<string, Signature> lastUploadedPstSignatures;
        private IPathLore paths = Self.GetPathLore();

        public PstLore()
        {
            localPstSignatures = DeserializePstSignatures(paths.GetPath(SpecialPath.LocalPstSignaturesPath));
            lastUploadedPstSignatures = DeserializePstSignatures(paths.GetPath(SpecialPath.LastUploadPstSignaturesPath));
        }

        /// <summary>
        /// A missing file or any failure while reading yields an empty map, so a damaged store
        /// simply starts empty.
        /// </summary>
        public Dictionary<string, Signature> DeserializePstSignatures(string path)
        {
            try
            {
                if (!Self.GetWin32FileSystem().FileExists(path))
                {
                    return new Dictionary<string, Signature>(StringComparer.OrdinalIgnoreCase);
                }
                var list = Self.XmlDeserializeObject<List<PstEntry>>(path);
                return ListToDictionary(list);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to deserialize path {0}, exception {1}", path, e);
                return new Dictionary<string, Signature>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Returns true only when the path ends in .pst, its signature can be computed, the state
        /// is UploadChanges_Initializing, and an uploaded signature exists and matches.
        /// </summary>
        public bool ShouldNotScan(string pstPath)
        {
            if (!PstPath(pstPath))
            {
                return false;
            }

            // The signature is computed on the path mapped through the VSS snapshot, while the
            // maps stay keyed by the original path.
            var pstSignature = SafeCalculatePstSignature(VssPath(pstPath));
            if (pstSignature == null)
            {
                return false;
            }
            // Recorded before the state checks, so the local map is updated even when the file
            // ends up being scanned.
            localPstSignatures[pstPath] = pstSignature.Value;
            logger.TraceFormat("local PST signature for {0}: {1}", pstPath, pstSignature.Value);

            // Outside UploadChanges_Initializing no file is skipped, whatever its signature.
            if (!InitializingUploadState())
            {
                return false;
            }

            if (PstWasNotUploaded(pstPath))
            {
                return false;
            }

            if (UploadedPstDiffers(pstPath, pstSignature.Value))
            {
                return false;
            }

            logger.TraceFormat("PST file will not be scanned {0}", pstPath);
            return true;
        }

        private string VssPath(string path)
        {
            return Self.GetVssSnapshot().VssPath(path);
        }

        private bool InitializingUploadState()
        {
            return Self.GetMarquee().State == DesktopState.UploadChanges_Initializing;
        }

        private bool PstWasNotUploaded(string pstPath)
        {
            if (!lastUploadedPstSignatures.ContainsKey(pstPath))
            {
                logger.TraceFormat("PST {0} was not uploaded yet", pstPath);
                return true;
            }
            return false;
        }

        private bool UploadedPstDiffers(string pstPath, Signature pstSignature)
        {
            if (lastUploadedPstSignatures[pstPath] != pstSignature)
            {
                logger.TraceFormat("PST {0} with signature {1} has different signature on server {2}",
                    pstPath, pstSignature, lastUploadedPstSignatures[pstPath]);
                return true;
            }
            return false;
        }

        private Signature? SafeCalculatePstSignature(string vssPath)
        {
            try
            {
                return Self.CalculatePstSignature(vssPath);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to calculate pst signature for path {0}, exception {1}", vssPath, e);
                return null;
            }
        }

        public void FinishUpload()
        {
            // A copy rather than the same instance, so scans that change the local map leave the
            // uploaded record unchanged until the next FinishUpload.
            lastUploadedPstSignatures = new Dictionary<string, Signature>(localPstSignatures, StringComparer.OrdinalIgnoreCase);
            Self.XmlSerializeObject(DictionaryToList(localPstSignatures), paths.GetPath(SpecialPath.LastUploadPstSignaturesPath));
        }

        public void EvictAndSerialize(IStreamingManifest manifest)
        {
            // Starts with every cached path and removes those still in the manifest, leaving only
            // paths no longer present to be evicted.
            var keys = new HashSet<string>(localPstSignatures.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (ManifestNode node in manifest)
            {
                keys.Remove(node.Path);
            }
            Evict(keys);
            SerializeLocal();
        }

        public void ClearLastUploaded(IEnumerable<string> hints)
        {
            foreach (var path in hints)
            {
                // The map compares keys without regard to case, so lowering the hint does not
                // change which entry is removed.
                lastUploadedPstSignatures.Remove(path.ToLowerInvariant());
            }
            SerializedLastUploaded();
        }

        private void SerializedLastUploaded()
        {
            Self.XmlSerializeObject(DictionaryToList(lastUploadedPstSignatures), paths.GetPath(SpecialPath.LastUploadPstSignaturesPath));
        }

        /// <summary>
        /// Empties both maps and writes each to disk, so a later constructor also starts empty.
        /// </summary>
        public void Clear()
        {
            lastUploadedPstSignatures.Clear();
            SerializedLastUploaded();
            localPstSignatures.Clear();
            SerializeLocal();
        }

        private void SerializeLocal()
        {
            Self.XmlSerializeObject(DictionaryToList(localPstSignatures), paths.GetPath(SpecialPath.LocalPstSignaturesPath));
        }

        private bool PstPath(string path)
        {
            return path.EndsWith(PstSuffix, StringComparison.OrdinalIgnoreCase);
        }

        private void Evict(IEnumerable<string> keys)
        {
            foreach (var key in keys)
            {
                localPstSignatures.Remove(key);
            }
        }

        private List<PstEntry> DictionaryToList(Dictionary<string, Signature> dictionary)
        {
            var list = new List<PstEntry>();
            foreach (var key in dictionary.Keys)
            {
                list.Add(new PstEntry(key, dictionary[key]));
            }
            return list;
        }

        private Dictionary<string, Signature> ListToDictionary(List<PstEntry> list)
        {
            var dictionary = new Dictionary<string, Signature>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in list)
            {
                // If paths repeat, including ones that differ only in case, the last entry read is
                // kept.
                dictionary[entry.Path] = entry.Signature.GetSignature();
            }
            return dictionary;
        }
    }
}
