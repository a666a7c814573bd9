/*
 * Keeps state on disk and in volatile configuration so an upload can resume against a persistent
 * VSS snapshot after the service restarts. At construction it resolves the two manifest paths and,
 * when the feature is enabled and both manifest files, a stored snapshot descriptor and a non-None
 * upload type are present, reads the upload and next-server manifests back into the catalog and
 * restores the marquee's upload type. While running, the catalog calls SaveManifestIfNeeded
 * whenever either manifest is set, and the write happens only if the feature is on and a
 * descriptor exists. The descriptor is stored as the snapshot set id, a ';' and a serialized map
 * from volume name to snapshot id, and static helpers decode it back into VSS volumes.
 */
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class PersistentVssSolidifier : IPersistentVssSolidifier
    {
        #region members

        private static readonly ILogger logger = LogFactory.GetLogger(typeof (PersistentVssSolidifier));

        private IManifestCatalog catalog;
        private IVolatileConfiguration volatileConfiguration;
        private IMarquee marquee;
        private IWin32FileSystem fileSystem;

        /// <summary>
        /// Resolved once in the constructor, even when the feature is off.
        /// </summary>
        private string savedUploadManifestPath;
        private string savedNextServerManifestPath;

        #endregion

        #region ctor

        public PersistentVssSolidifier()
        {
            catalog = T.Self.GetManifestCatalog();
            volatileConfiguration = T.Self.GetVolatileConfiguration();
            marquee = T.Self.GetMarquee();
            fileSystem = T.Self.GetWin32FileSystem();

            savedUploadManifestPath = T.Self.GetPathLore().GetPath(SpecialPath.CurrentUploadManifestPath);
            savedNextServerManifestPath = T.Self.GetPathLore().GetPath(SpecialPath.CurrentNextServerManifestPath);

            // When the OS or configuration rules out persistent VSS, nothing is loaded and the
            // catalog's two manifests are left as they are.
            if (!T.Self.IsPersistentVssSupportedAndEnabled())
            {
                return;
            }

            if (AllPVSSIngredientsAvailable())
            {
                LoadAllPVSSIngredients();
            }
        }

        #endregion

        #region public ctor api

        /// <summary>
        /// Checked in order, first failure returns false: both manifest files exist, a descriptor
        /// is stored, and the stored upload type is not None.
        /// </summary>
        private bool AllPVSSIngredientsAvailable()
        {
            logger.Trace("Persistent VSS is enabled, checking if all ingredients available...");
            if (!fileSystem.Exists(savedUploadManifestPath))
            {
                return false;
            }

            if (!fileSystem.Exists(savedNextServerManifestPath))
            {
                return false;
            }

            if (GetVssDescriptor() == null)
            {
                return false;
            }

            if (GetUploadType() == UploadType.None)
            {
                return false;
            }

            return true;
        }

        private void LoadAllPVSSIngredients()
        {
            try
            {
                logger.Trace("LoadAllPVSSIngredients Loading...");
                // Both manifests are read before either is injected, so a failure on the second
                // read injects nothing; the marquee's upload type is set only after injection
                // succeeds.
                IStreamingManifest loadedUploadManifest =
                    T.Self.ReadStreamingManifestAndUpgradeIfNeeded(savedUploadManifestPath);
                IStreamingManifest loadedNextServerManifest =
                    T.Self.ReadStreamingManifestAndUpgradeIfNeeded(savedNextServerManifestPath);
                catalog.InjectLoadedManifestsForPersistentVss(loadedUploadManifest, loadedNextServerManifest);
                marquee.CurrentUploadType = GetUploadType();
            }
            catch (System.Exception ex)
            {
                // Any failure, such as an unreadable manifest, is logged at debug level and resets
                // the catalog's two manifests to null and the upload type to None.
                logger.Debug("LoadAllPVSSIngredients upload manifest and next server manifest aren't available on disk: " + ex.Message);
                ResetAllPVSSIngredients();
            }
        }

        private void ResetAllPVSSIngredients()
        {
            catalog.InjectLoadedManifestsForPersistentVss(null, null);
            marquee.CurrentUploadType = UploadType.None;
        }

        private UploadType GetUploadType()
        {
            // A missing value defaults to None, which makes AllPVSSIngredientsAvailable return
            // false.
            return (UploadType)volatileConfiguration.GetInt32Value("UploadType", (int)UploadType.None);
        }

        private string GetVssDescriptor()
        {
            return volatileConfiguration.GetStringValue("LastScanPersistentVssSnapshotDescriptor", null);
        }

        #endregion

        #region persistance api

        /// <summary>
        /// All three must hold: an OS outside the XP family, and both usePersistentVssForScan and
        /// dataProtectionEnabled set.
        /// </summary>
        public static bool IsPersistentVssSupportedAndEnabled()
        {
            if (!DoesOsSupportPersistentVss())
            {
                return false;
            }

            IConfiguration configuration = T.Self.GetConfiguration();
            if (!configuration.GetConfigBool("usePersistentVssForScan"))
            {
                return false;
            }

            if (!configuration.GetConfigBool("dataProtectionEnabled"))
            {
                return false;
            }

            return true;
        }

        private static bool DoesOsSupportPersistentVss()
        {
            // Reads the OS version for the SOFTWARE hive; any XP variant rules the feature out.
            OSVersion version = T.Self.GetOsFamilyVersion("SOFTWARE");
            return !OsVersionUtils.IsXpAny(version);
        }


        /// <summary>
        /// If we are in the right context (enabled state and a stored VSS descriptor), store the manifest.
        /// </summary>
        public void SaveManifestIfNeeded(IStreamingManifest manifest, string path)
        {
            if (!ShouldSavePersistentIngedients())
            {
                return;
            }

            // Writes atomically and turns any exception into a warning, so a failed save only
            // costs the ability to resume and the caller carries on.
            SafeWriteManifestAtomically(manifest, path);
        }

        private bool ShouldSavePersistentIngedients()
        {
            // We shouldn't save them if feature isn't enabled
            if (!T.Self.IsPersistentVssSupportedAndEnabled())
            {
                return false;
            }

            // If we don't have VSS descriptor, we shouldn't save the ingedients.
            if (GetVssDescriptor() == null)
            {
                return false;
            }

            return true;
        }

        private void SafeWriteManifestAtomically(IStreamingManifest manifest, string path)
        {
            try
            {
                T.Self.CreateManifestOps().WriteStreamingManifestAtomically(manifest, path);
            }
            catch (System.Exception ex)
            {
                logger.WarnFormat(
                    "Failed to write manifest to {0}. No persistent VSS resume for this upload. Error: {1}",
                    path, ex.Message);
            }
        }

        public void CleanAllPersistentIngredients()
        {
            fileSystem.SafeDeleteFile(T.Self.GetPathLore().GetPath(SpecialPath.CurrentUploadManifestPath));
            fileSystem.SafeDeleteFile(T.Self.GetPathLore().GetPath(SpecialPath.CurrentNextServerManifestPath));
            // Deletes both manifest files and the stored upload type but leaves the snapshot
            // descriptor; ClearPersistentVssInfo removes that separately.
            volatileConfiguration.DeleteValue("UploadType");
        }

        /// <summary>
        /// If in upload mode, and feature enabled by configuration, do true.
        /// </summary>
        /// <returns>True iff persistent VSS should be taken.</returns>
        public bool ShouldTakePersistentVss()
        {
            return T.Self.IsPersistentVssSupportedAndEnabled() && IsUploadState();
        }

        private bool IsUploadState()
        {
            // Clears bit 0x1000 of the state before comparing, so the state counts as uploading
            // with or without that bit, but any other extra bit makes the comparison fail.
            return (((int)T.Self.GetMarquee().State) & ~0x1000) == ((int)DesktopState.Action | (int)DesktopState.UploadChanges);
        }

        /// <summary>
        /// The current VSS set should only be released at service shutdown if no persistent VSS descriptor is stored.
        /// </summary>
        /// <returns>True if on shutdown we should release the current VSS set (if exists).</returns>
        public bool ShouldReleaseVssOnShutdown()
        {
            // With no stored descriptor the snapshot can be released; with one stored this returns
            // false so the snapshot is kept.
            if (GetLastPersistentVssDescriptor() == null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// If we are in the right context (enabled state and a stored VSS descriptor), store the current upload type on disk.
        /// </summary>
        public void SaveUploadTypeIfNeeded()
        {
            if (!ShouldSavePersistentIngedients())
            {
                return;
            }
            // Stores the marquee's current upload type as an int so a later instance's constructor
            // can restore it.
            volatileConfiguration.SetInt32Value("UploadType", (int)marquee.CurrentUploadType);
        }

        #endregion

        #region volatile configuration persistance api

        public void ClearPersistentVssInfo()
        {
            volatileConfiguration.DeleteValue("LastScanPersistentVssSnapshotDescriptor");
        }

        /// <returns>
        /// true iff the info could be found and decoded.
        /// </returns>
        public static bool GetPersistentVssInfo(out string snapshotSetId, out VSS_VOLUME[] volumes)
        {
            string vssDescriptor = GetLastPersistentVssDescriptor();
            // With no descriptor stored, both outputs stay null and false is returned.
            return DeserializeVssDescriptor(vssDescriptor, out snapshotSetId, out volumes);
        }

        private static string GetLastPersistentVssDescriptor()
        {
            return T.Self.GetVolatileConfiguration().GetStringValue(
                "LastScanPersistentVssSnapshotDescriptor", null);
        }

        public static string DeserializeVssIdFromDescriptor(string vssDescriptor)
        {
            string snapshotSetId;
            VSS_VOLUME[] volumes;
            // The success flag is ignored; snapshotSetId stays null on every failure path, so a
            // null result means the descriptor could not be decoded.
            DeserializeVssDescriptor(vssDescriptor, out snapshotSetId, out volumes);
            return snapshotSetId;
        }

        private static bool DeserializeVssDescriptor(string vssDescriptor, out string snapshotSetId, out VSS_VOLUME[] volumes)
        {
            logger.DebugFormat("DeserializeVssDescriptor {0}", vssDescriptor);

            snapshotSetId = null;
            volumes = null;

            // Null descriptor, abort
            if (vssDescriptor == null)
            {
                return false;
            }

            // No semicolon? abort
            int location = vssDescriptor.IndexOf(';');
            // Only the first ';' splits the descriptor: for "S;V" the id is "S" and "V" goes to
            // ParseVolumeList; any later semicolons stay in the volume part.
            if (location < 0)
            {
                return false;
            }

            // remove everything up to and including the ';'
            string volumeList = vssDescriptor.Remove(0, location+1);
            var newVolumes = ParseVolumeList(volumeList);
            // An empty volume map is rejected just like an unparsable one, and the outputs are
            // assigned only after this check passes.
            if (newVolumes == null || newVolumes.Length == 0)
            {
                return false;
            }

            volumes = newVolumes;
            snapshotSetId = vssDescriptor.Substring(0, location);
            return true;
        }

        public void SetPersistentVssInfo(string snapshotSetId, VSS_VOLUME[] volumes)
        {
            LogSetPersistentVssInfo(snapshotSetId, volumes);
            // Invalid input, an empty id or no volumes, leaves the stored descriptor unchanged
            // rather than clearing it.
            if (IsInvalidPersistentVssInfo(snapshotSetId, volumes))
            {
                return;
            }

            volatileConfiguration.SetStringValue("LastScanPersistentVssSnapshotDescriptor",
                                                 SerializeVssDescriptor(snapshotSetId, volumes));
        }

        private void LogSetPersistentVssInfo(string snapshotSetId, System.Collections.Generic.IEnumerable<VSS_VOLUME> volumes)
        {
            // Without volumes only the id is logged, since serialization needs the volume list.
            logger.DebugFormat("Attempting to set VSS descriptor: {0}", volumes == null ? snapshotSetId : SerializeVssDescriptor(snapshotSetId, volumes));
        }

        private static bool IsInvalidPersistentVssInfo(string snapshotSetId, System.Collections.Generic.ICollection<VSS_VOLUME> volumes)
        {
            return string.IsNullOrEmpty(snapshotSetId) || volumes == null || volumes.Count == 0;
        }

        private string SerializeVssDescriptor(string snapshotSetId, System.Collections.Generic.IEnumerable<VSS_VOLUME> volumes)
        {
            var volumeToVssIdDictionary = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var volume in volumes)
            {
                // Indexer assignment means a repeated volume name keeps its last snapshot id
                // instead of throwing.
                volumeToVssIdDictionary[volume.volumeName] = volume.vssSnapshotId;
            }

            return string.Format("{0};{1}", snapshotSetId, StringDictionary.Serialize(volumeToVssIdDictionary));
        }

        
        private static VSS_VOLUME[] ParseVolumeList(string volumeDictionaryString)
        {
            VSS_VOLUME[] volumes;
            try
            {
                var volumesList = new System.Collections.Generic.List<VSS_VOLUME>();
                System.Collections.Generic.Dictionary<string, string> volumeDictionary = StringDictionary.Deserialize(volumeDictionaryString);
                foreach (string volumeName in volumeDictionary.Keys)
                {
                    // Each dictionary entry becomes one VSS volume, in the order the dictionary
                    // enumerates its keys.
                    volumesList.Add(new VSS_VOLUME{
                        volumeName = volumeName,
                        vssSnapshotId = volumeDictionary[volumeName]});
                }
                volumes = volumesList.ToArray();
            }
            catch (System.Exception)
            {
                // Any deserialization error yields null, which DeserializeVssDescriptor treats as
                // a failed decode.
                volumes = null;
            }
            return volumes;
        }

        #endregion
    }
}
