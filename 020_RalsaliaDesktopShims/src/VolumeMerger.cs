/*
 * Copies volume device entries from the running system's registry into a loaded merged system
 * hive, adding only entries the merged hive lacks. MergeVolumesFromLocal builds an instance and
 * runs two passes. The first copies each local Enum\STORAGE\Volume subkey that is missing from the
 * merged hive, together with the Control\Class item its Driver value points to, re-numbered above
 * the highest index already in the merged class key. The second copies each local device-class
 * subkey that has the volume name prefix and is missing from the merged hive. The numbering lives
 * in currentVolumeClassIndex, computed once in the constructor and advanced for each copied
 * volume.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
    public class VolumeMerger
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VolumeMerger));
       
		private string loadedMergedSystemHive;

        /// <summary>
        /// Local paths sit under the live CurrentControlSet and merged paths under the loaded hive
        /// root; all are opened relative to HKEY_LOCAL_MACHINE.
        /// </summary>
        private string localVolumeEnumPath;
		private string mergedVolumeEnumPath;
		
		private string localVolumeDeviceClassesPath;
		private string mergedVolumeDeviceClassesPath;
		
        /// <summary>
        /// volatileControlKeysSieve is built with the \control suffix and passed to MergeRegistry
        /// for the Enum and device-class copies; class items use emptyHiveSieve instead.
        /// </summary>
        private IHiveSieve volatileControlKeysSieve;
        private IHiveSieve emptyHiveSieve;

        /// <summary>
        /// Highest class index handed out so far; NewVolumeClassIndex increments it before
        /// formatting, so numbering starts one past the merged hive's maximum.
        /// </summary>
        private uint currentVolumeClassIndex;

        public static void MergeVolumesFromLocal(string loadedMergedSystemHive)
        {
            new VolumeMerger(loadedMergedSystemHive).Go();
        }

        private VolumeMerger(string loadedMergedSystemHive)
        {
            this.loadedMergedSystemHive = loadedMergedSystemHive;

            localVolumeEnumPath = PathUtils.FullPath(@"System\CurrentControlSet", @"Enum\STORAGE\Volume");
            mergedVolumeEnumPath = PathUtils.FullPath(loadedMergedSystemHive, @"Enum\STORAGE\Volume");

            localVolumeDeviceClassesPath = PathUtils.FullPath(@"System\CurrentControlSet", @"Control\DeviceClasses\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}");
            mergedVolumeDeviceClassesPath = PathUtils.FullPath(loadedMergedSystemHive, @"Control\DeviceClasses\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}");

            volatileControlKeysSieve = T.Self.CreateFilterSuffixHiveSieve(@"\control");
            emptyHiveSieve = T.Self.CreateEmptyHiveSieve();

            // Must come after loadedMergedSystemHive is assigned, since MaxVolumeClassIndex reads
            // it.
            currentVolumeClassIndex = MaxVolumeClassIndex();
        }

        private void Go()
        {
            CopyLocalVolumes();
            CopyDeviceClasses();
        }

        private void CopyLocalVolumes()
        {
            using (INativeKey volumeEnumKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, localVolumeEnumPath, Win32Defs.RegSAM.Read))
            {
                foreach (string volume in volumeEnumKey.GetSubKeyNames())
                {
                    string mergedVolumePath = PathUtils.FullPath(mergedVolumeEnumPath, volume);

                    // Volumes already present in the merged hive are left as they are, so a second
                    // run adds nothing for them.
                    if (!KeyExists(mergedVolumePath))
                    {
                        CopyVolume(volumeEnumKey, volume, mergedVolumePath);
                    }
                }
            }
        }

        private void CopyDeviceClasses()
        {
            using (INativeKey volumeDeviceClassKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, localVolumeDeviceClassesPath, Win32Defs.RegSAM.Read))
            {
                foreach (string volumeDeviceClassItem in volumeDeviceClassKey.GetSubKeyNames())
                {
                    string mergedItemPath = PathUtils.FullPath(mergedVolumeDeviceClassesPath, volumeDeviceClassItem);
                    // Only subkeys that start with the volume prefix, compared without regard to
                    // case, and are absent from the merged hive get copied.
                    if (VolumeDeviceName(volumeDeviceClassItem) &&
                        !KeyExists(mergedItemPath))
                    {
                        CopyDeviceClassItem(volumeDeviceClassKey, volumeDeviceClassItem, mergedItemPath);
                    }
                }
            }
        }

        private bool VolumeDeviceName(string name)
        {
            return name.StartsWith(@"##?#STORAGE#Volume#", StringComparison.OrdinalIgnoreCase);
        }

        private bool KeyExists(string path)
        {
            using (INativeKey merged = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, path, Win32Defs.RegSAM.Read))
            {
                return merged != null;
            }
        }

        private void CopyVolume(INativeKey volumeEnumKey, string volume, string mergedVolumePath)
        {
            using (INativeKey localVolume = volumeEnumKey.OpenSubKey(volume, Win32Defs.RegSAM.Read))
            {
                string localClassItemSuffix = NativeRegistryValue.AsString(localVolume.GetValue("Driver"));
                // Without a Driver value there is no class item to carry over, so the volume is
                // skipped before an index is taken.
                if (localClassItemSuffix == null)
                {
                    logger.WarnFormat("Skipping volume {0} as it has no Driver value.", volume);
                    return;
                }
                
                // The index is consumed even if the class copy then fails, which leaves a gap in
                // the numbering.
                string newIndex = NewVolumeClassIndex();
                if (!CopyVolumeClassItem(localClassItemSuffix, newIndex))
                {
                    logger.WarnFormat("Skipping volume {0} - could not copy class item.", volume);
                    return;
                }

                using (INativeKey mergedVolume = T.Self.CreateNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, mergedVolumePath, Win32Defs.RegSAM.AllAccess))
                {
                    // Copies the local volume key into the new merged key, then overwrites Driver
                    // so it points at the re-numbered class item instead of the local one.
                    T.Self.MergeRegistry(localVolume, mergedVolume, volatileControlKeysSieve, mergedVolumePath);
                    SetNewIndexAsDriver(mergedVolume, newIndex);
                }

                logger.DebugFormat("Copied volume: [{0}]. New index:[{1}]", volume, newIndex);
            }
        }

        private void CopyDeviceClassItem(INativeKey volumeDeviceClassKey,
                                  string volumeDeviceClassItem,
                                  string mergedItemPath)
        {
            logger.TraceFormat("Copied volume device class item: {0}", volumeDeviceClassItem);
            using (INativeKey localItem = volumeDeviceClassKey.OpenSubKey(volumeDeviceClassItem, Win32Defs.RegSAM.Read))
            using (INativeKey mergedItem = T.Self.CreateNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, mergedItemPath, Win32Defs.RegSAM.AllAccess))
            {
                T.Self.MergeRegistry(localItem, mergedItem, volatileControlKeysSieve, mergedItemPath);
            }
        }

        private void SetNewIndexAsDriver(INativeKey volumeKey, string newIndex)
        {
            // The result is the class GUID, a backslash and the four-digit index, matching the
            // class key path used in CopyVolumeClassItem.
            string driver = string.Format("{0}\\{1}", "{71A27CDD-812A-11D0-BEC7-08002BE2092F}", newIndex);
            volumeKey.SetValue(NativeRegistryValue.FromString("Driver", driver));
        }
        
        private string NewVolumeClassIndex()
        {
            // If the largest merged subkey is 0012, the first copied volume gets 13, formatted as
            // "0013"; D4 pads to at least four digits.
            currentVolumeClassIndex++;
            return string.Format("{0:D4}", currentVolumeClassIndex);
        }        
        
        private uint MaxVolumeClassIndex()
        {
            string volumeKeyPath = PathUtils.FullPath(loadedMergedSystemHive, @"Control\Class\{71A27CDD-812A-11D0-BEC7-08002BE2092F}");
            using (INativeKey key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, volumeKeyPath, Win32Defs.RegSAM.Read))
            {
                // The class key must exist; if it has no subkeys the maximum is 0 and the first
                // new index is "0001".
                return MaxIndex(key.GetSubKeyNames());
            }
        }

        private uint MaxIndex(string[] stringIndexes)
        {
            uint result = 0;
            foreach (string stringIndex in stringIndexes)
            {
                // Each subkey name must parse as an unsigned integer ("0005" gives 5); for any
                // other name Convert.ToUInt32 throws, and the exception leaves the constructor.
                uint current = Convert.ToUInt32(stringIndex);
                if (current > result)
                {
                    result = current;
                }
            }

            return result;
        }        

        /// <summary>
        /// Copies the class info (localClassItemSuffix) from the local system to the merged system hive, at the new index. 
        /// </summary>
        /// <returns>true if successful.</returns>
        private bool CopyVolumeClassItem(string localClassItemSuffix, string newIndex)
        {
            // localClassItemSuffix is the local Driver value, a path relative to Control\Class, so
            // the source is the matching item of the live system.
            string localClassItemPath = PathUtils.FullPath(new string[] { @"System\CurrentControlSet", @"\Control\Class", localClassItemSuffix });
            string mergedMachineClassItemPath = PathUtils.FullPath(new string[] { loadedMergedSystemHive, @"Control\Class\{71A27CDD-812A-11D0-BEC7-08002BE2092F}", newIndex });

            using (INativeKey localClassItem = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, localClassItemPath, Win32Defs.RegSAM.Read))
            {
                // A Driver value that points at a missing class item returns false, so CopyVolume
                // skips the volume without creating its Enum key.
                if (localClassItem == null)
                {
                    logger.WarnFormat("Missing volume class item {0}", localClassItemPath);
                    return false;
                }

                using (INativeKey mergedClassItem = T.Self.CreateNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, mergedMachineClassItemPath, Win32Defs.RegSAM.AllAccess))
                {
                    // Class items are merged with the empty sieve, unlike volume and device-class
                    // keys.
                    T.Self.MergeRegistry(localClassItem, mergedClassItem, emptyHiveSieve, localClassItemSuffix);
                    return true;
                }
            }
        }
    }
}
