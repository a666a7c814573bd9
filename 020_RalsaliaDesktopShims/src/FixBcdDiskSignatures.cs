/*
 * Rewrites device elements of a boot configuration store so that references to the disk signature
 * and partition offset found under the future system hive point at the signature and offset found
 * under the live "System" prefix instead. The static FixBcdStore builds an instance and runs
 * FixStore, which first gathers both signature pairs; a failed lookup is reported and ends the
 * work. The store at Boot\BCD on the system volume is translated to its future path and loaded as
 * the "MirageBcd" hive. Every object GUID under Objects is then walked, and qualifying elements
 * are patched in place before the loaded hive is disposed.
 */
using System.ComponentModel;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Shims {
    public class FixBcdDiskSignatures {
        private FixBcdDiskSignatures(string futureControlSetPrefix, IPathTranslator futurePathTranslator, IPreCommitReport reporter) {
            // Keeps the parent of the control-set path, so signature lookups run against the
            // future system hive root rather than one control set.
            this.futureSystemHivePrefix = PathUtils.DirName(futureControlSetPrefix);
            this.futurePathTranslator = futurePathTranslator;
            this.reporter = reporter;
            this.systemDisk = T.Self.GetSystemVolume();
        }

        public static void FixBcdStore(string futureControlSetPrefix, IPathTranslator futurePathTranslator, IPreCommitReport reporter) {
            new FixBcdDiskSignatures(futureControlSetPrefix, futurePathTranslator, reporter).FixStore();
        }

        private bool GatherDiskSignatures() {
            // The && short-circuits, so if the old pair cannot be found the new pair is never
            // looked up and only one error is reported.
            return this.GatherDiskSignature(this.futureSystemHivePrefix, out this.oldSignature, out this.oldPartitionOffset) &&
                this.GatherDiskSignature("System", out this.newSignature, out this.newPartitionOffset);
        }

        private bool GatherDiskSignature(string prefix, out uint signature, out ulong partitionOffset) {
            // On failure the error is reported here and false stops FixStore before any hive is
            // loaded.
            if (!T.Self.GatherSystemDiskSignature(prefix, out signature, out partitionOffset)) {
                this.reporter.ReportError(DesktopMessageCode.FIX_BCD_FAILED_TO_FIND_MOUNTED_DEVICE, this.FailedToFindMountedDeviceMessage(prefix));
                return false;
            }
            return true;
        }

        private string FailedToFindMountedDeviceMessage(string prefix) {
            // The text comes from the FIX_BCD_FAILED_TO_FIND_MOUNTED_DEVICE_DESC message even when reporting
            // under FIX_BCD_FAILED_TO_FIND_MOUNTED_DEVICE, and that text is used for both the old and
            // the new lookups.
            return string.Format(Ralsalia.Common.Resources.EventCode.GetDesktopMessage((long)DesktopMessageCode.FIX_BCD_FAILED_TO_FIND_MOUNTED_DEVICE_DESC), prefix, this.systemDisk);
        }

        private void FixStore() {
            if (!GatherDiskSignatures()) {
                return;
            }

            // A failed load is reported and yields null; a using block skips Dispose on null, and
            // the null check skips the walk.
            using (var loadedStore = this.CreateLoadedBcdHive()) {
                if (loadedStore != null) {
                    this.EnumGuids();
                }
            }
        }

        private ILoadedHive CreateLoadedBcdHive() {
            // The store path is built on the current system volume and then mapped through the
            // translator, so the store that gets edited is the future-side file.
            var bcdStorePath = PathUtils.FullPath(this.systemDisk, @"Boot\BCD");
            var bcdStoreFuturePath = this.futurePathTranslator.TranslatePath(bcdStorePath);
            try {
                return T.Self.CreateLoadedHive("MirageBcd", bcdStoreFuturePath);
            }
            catch (Win32Exception e) {
                this.reporter.ReportError(DesktopMessageCode.FIX_BCD_FAILED_TO_LOAD_BCD_STORE, FixBcdDiskSignatures.FailedToLoadBcdStoreError(e.NativeErrorCode));
                return null;
            }
        }

        private static string FailedToLoadBcdStoreError(int errorCode) {
            return string.Format(Ralsalia.Common.Resources.EventCode.GetDesktopMessage((long)DesktopMessageCode.FIX_BCD_FAILED_TO_LOAD_BCD_STORE_DESC), errorCode);
        }

        private void EnumGuids() {
            // This path depends on the hive name "MirageBcd" used when loading the store; changing
            // one without the other would open the wrong key.
            string objectsPrefix = PathUtils.FullPath("MirageBcd", "Objects");
            using (INativeKey objectsKey = T.Self.GetBcdUtils().OpenObjectsKey(objectsPrefix)) {
                foreach (string guidString in objectsKey.GetSubKeyNames()) {
                    this.EnumElements(objectsPrefix, guidString);
                }
            }
        }

        private void EnumElements(string objectsPrefix, string guid) {
            string elementsPrefix = PathUtils.FullPath(objectsPrefix, guid, "Elements");
            // The Elements key is opened read-only for enumeration; write access is requested only
            // for each element that gets patched.
            using (INativeKey elements = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, elementsPrefix, Win32Defs.RegSAM.Read)) {
                foreach (string elementName in elements.GetSubKeyNames()) {
                    this.FixElement(elements, elementName);
                }
            }
        }

        private void FixElement(INativeKey elements, string elementName) {
            if (!IsDeviceFormatElement(elementName)) {
                return;
            }

            // Full access is needed because PatchBcdElement rewrites the element in place with the
            // old and new signature and offset.
            using (var elementKey = elements.OpenSubKey(elementName, Win32Defs.RegSAM.AllAccess)) {
                T.Self.PatchBcdElement(elementKey, this.oldSignature, this.oldPartitionOffset, this.newSignature, this.newPartitionOffset);
            }
        }

        private bool IsDeviceFormatElement(string elementName) {
            // Example: "11000001" has length 8 and '1' as its second character, so it is patched,
            // while "12000002" is skipped.
            return elementName.Length == 8 && elementName[1] == '1';
        }

        private string futureSystemHivePrefix;
        private IPathTranslator futurePathTranslator;
        private IPreCommitReport reporter;
        private string systemDisk;

        /// <summary>
        /// Taken from the future system hive: these are the values to be replaced.
        /// </summary>
        private uint oldSignature;
        private ulong oldPartitionOffset;

        /// <summary>
        /// Taken from the live "System" prefix: these are the replacement values.
        /// </summary>
        private uint newSignature;
        private ulong newPartitionOffset;
    }
}
