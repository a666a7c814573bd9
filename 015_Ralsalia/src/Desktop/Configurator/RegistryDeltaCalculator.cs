/*
 * Compares two registry hive files and records their differences as a manifest tree of added,
 * deleted and updated keys and values. Calculate mounts both hives, opens their roots and starts
 * CompareKeys, which recurses through CompareSubkeys and CompareValues over the keys present in
 * both. Keys and values present in only one hive are copied whole into the manifest by
 * AddEntryContainerNode and AddFileNode, which build directories through AddEntryToManifest. Names
 * holding "/" are renamed by Sanitize and logged in SanitizedPaths, per-key failures are logged in
 * Errors, and progress is reported as a fraction from 0 to 1 through the callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;
using ManifestNode = Ralsalia.Common.Manifest.ManifestNode;

namespace Ralsalia.Desktop.Configurator
{
    class RegistryDeltaCalculator
    {
        /// <summary>
        /// Receives the start of each key's share of the 0 to 1 range; the end value of 1 itself is
        /// never passed by this code.
        /// </summary>
        private Action<double> onProgressUpdate;
        /// <summary>
        /// Both lists are public and only grow, so they accumulate across Calculate calls on the
        /// same instance.
        /// </summary>
        public List<string> Errors = new List<string>();
        public List<string> SanitizedPaths = new List<string>();

        public RegistryDeltaCalculator(Action<double> OnProgressUpdate)
        {
            onProgressUpdate = OnProgressUpdate;
            // Each calculator starts with a new manifest, and Calculate adds the "Root" volume to
            // it.
            Manifest = new Manifest();
        }

        public void Calculate(string hive1Path, string hive2Path)
        {
            VolumeEntry volume = Manifest.AddVolume("Root");
            // The hives are mounted under fixed names beneath HKEY_LOCAL_MACHINE and opened by
            // those names. The using blocks dispose in reverse order, so both keys are closed
            // before either hive is unloaded.
            using (var hive1 = T.Self.CreateLoadedHive("Diff_Hive1", hive1Path))
            using (var hive2 = T.Self.CreateLoadedHive("Diff_Hive2", hive2Path))
            using (
                var hkey1 = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, "Diff_Hive1",
                    Win32Defs.RegSAM.Read))
            using (
                var hkey2 = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, "Diff_Hive2",
                    Win32Defs.RegSAM.Read))
            {
                // hive1 is the old side and hive2 the new one. Keys and values found only in hive2
                // are recorded as Add, and those found only in hive1 as Delete.
                CompareKeys(hkey1, hkey2, volume.Path, 0, 1.0);
            }
        }

        private void CompareKeys(INativeKey key1, INativeKey key2, string path, double from, double to)
        {
            try
            {
                // Progress is reported once per key, at the start of its range.
                onProgressUpdate(from);
                CompareSubkeys(key1, key2, path, from, to);
                CompareValues(key1, key2, path);
            }
            catch (Exception exception)
            {
                // A failure ends the work on this key, and its values are skipped if the failure
                // came from the subkeys. Sibling keys still continue, and the message is kept
                // together with the key's manifest path.
                Errors.Add(path + " : " + exception.Message);
            }
        }

        private void CompareValues(INativeKey key1, INativeKey key2, string path)
        {
            var valueNames1 = new HashSet<string>(key1.GetValueNames(), StringComparer.OrdinalIgnoreCase);
            var valueNames2 = new HashSet<string>(key2.GetValueNames(), StringComparer.OrdinalIgnoreCase);

            var deletedValues = new HashSet<string>(valueNames1, StringComparer.OrdinalIgnoreCase);
            deletedValues.ExceptWith(valueNames2);

            foreach (string valueName in deletedValues)
            {
                // Deleted values record the old value read from the first hive.
                AddFileNode(path, valueName, ManifestOperation.Delete, key1.GetValue(valueName), null);
            }

            var addedValues = new HashSet<string>(valueNames2, StringComparer.OrdinalIgnoreCase);
            addedValues.ExceptWith(valueNames1);
            
            foreach (string valueName in addedValues)
            {
                AddFileNode(path, valueName, ManifestOperation.Add, key2.GetValue(valueName), null);
            }
            var commonValues = new HashSet<string>(valueNames1, StringComparer.OrdinalIgnoreCase);
            commonValues.IntersectWith(valueNames2);

            foreach (string valueName in commonValues)
            {
                NativeRegistryValue value1 = key1.GetValue(valueName);
                NativeRegistryValue value2 = key2.GetValue(valueName);
                // Values present in both hives are compared with Equals. Only a difference is
                // recorded, as an Update carrying the new value and the previous one.
                if (!value1.Equals(value2))
                {
                    AddFileNode(path, valueName, ManifestOperation.Update, value2, value1);
                }
            }
        }

        private void CompareSubkeys(INativeKey key1, INativeKey key2, string path, double from, double to)
        {
            var subKeyNames1 = new HashSet<string>(key1.GetSubKeyNames(), StringComparer.OrdinalIgnoreCase);
            var subKeyNames2 = new HashSet<string>(key2.GetSubKeyNames(), StringComparer.OrdinalIgnoreCase);

            // A key found in only one hive is recorded with its entire subtree, read from the hive
            // that holds it, and is not compared further.
            var deletedKeys = new HashSet<string>(subKeyNames1, StringComparer.OrdinalIgnoreCase);
            deletedKeys.ExceptWith(subKeyNames2);

            foreach (var keyName in deletedKeys)
            {
                AddEntryContainerNode(key1, path, keyName, ManifestOperation.Delete);
            }

            var addedKeys = new HashSet<string>(subKeyNames2, StringComparer.OrdinalIgnoreCase);
            addedKeys.ExceptWith(subKeyNames1);
            foreach (var keyName in addedKeys)
            {
                AddEntryContainerNode(key2, path, keyName, ManifestOperation.Add);
            }
            
            var commonKeys = new HashSet<string>(subKeyNames1, StringComparer.OrdinalIgnoreCase);
            commonKeys.IntersectWith(subKeyNames2);

            // The progress range is split evenly among the common subkeys only. With from 0, to 1
            // and four common keys, step is 0.25 and the third key (i = 2) gets 0.5 to 0.75. With
            // no common keys the loop does not run and step is unused.
            var step = (to - from)/commonKeys.Count;
            var i = 0;
            foreach (var key in commonKeys)
            {
                var f = from + i*step;
                var newPath = PathUtils.FullPath(path, key);
                // Both subkeys are opened by the same name on each side and closed after their
                // subtree has been compared.
                using (var subKey1 = key1.OpenSubKey(key, Win32Defs.RegSAM.Read))
                using (var subKey2 = key2.OpenSubKey(key, Win32Defs.RegSAM.Read))
                {
                    CompareKeys(subKey1, subKey2, newPath, f, f+step);
                }
                i++;
            }
        }

        private void AddFileNode(string path, string valueName, ManifestOperation operation, NativeRegistryValue value,
            NativeRegistryValue previousValue)
        {
            // A value is shown as a directory named after it with " (value)" appended, so value
            // "Path" becomes directory "Path (value)". Its text goes into file entries beneath it,
            // and the directory and all of its children get the same operation.
            var parent = AddEntryToManifest(Manifest, path, EntryType.Directory, Sanitize(valueName, path) + " (value)") as DirectoryEntry;
            parent.Operation = operation;
            if (previousValue != null)
            {
                // Updates carry both the old and the new value, while adds and deletes carry one.
                // Value text containing "/" also passes through Sanitize, which records it in
                // SanitizedPaths.
                parent.AddFileEntry(string.Format("Old Value: [{0}]", Sanitize(RegistryValueString(previousValue), path))).Operation =
                    operation;
                parent.AddFileEntry(string.Format("New Value: [{0}]", Sanitize(RegistryValueString(value), path))).Operation =
                    operation;
            }
            else
            {
                parent.AddFileEntry(string.Format("Value: [{0}]", Sanitize(RegistryValueString(value), path))).Operation = operation;
            }
        }

        private static string RegistryValueString(NativeRegistryValue value)
        {
            string content = "";
            // Each type gets a short label; binary data shows only its byte count, and REG_QWORD
            // shows only its type name.
            switch ((Win32Defs.RegValueType) value.type)
            {
                case Win32Defs.RegValueType.REG_BINARY:
                    content = string.Format("REG_BINARY, {0} bytes", value.dataSize);
                    break;
                case Win32Defs.RegValueType.REG_DWORD:
                    content = string.Format("REG_DWORD {0}", NativeRegistryValue.AsDword(value));
                    break;
                case Win32Defs.RegValueType.REG_QWORD:
                    content = string.Format("REG_QWORD");
                    break;
                case Win32Defs.RegValueType.REG_SZ:
                    content = string.Format("REG_SZ '{0}'", NativeRegistryValue.AsString(value));
                    break;
                case Win32Defs.RegValueType.REG_EXPAND_SZ:
                    content = string.Format("REG_EXPAND_SZ '{0}'", NativeRegistryValue.AsString(value));
                    break;
                case Win32Defs.RegValueType.REG_MULTI_SZ:
                    content = string.Format("REG_MULTI_SZ '{0}'", string.Join("; ", NativeRegistryValue.AsMultiString(value)));
                    break;
                default:
                    content = string.Format("OTHER, TYPE={0}", value.type);
                    break;
            }
            // The text is cut to 100 characters plus "...", so a 150-character result becomes 103
            // characters.
            if (content.Length > 100)
            {
                return content.Substring(0, 100) + "...";
            }
            return content;
        }

        /// <summary>
        /// Splits on both the directory and volume separators; the first part is taken as the
        /// volume and the last as the leaf. A given leaf name is appended whole, unsplit.
        /// </summary>
        private ManifestNode AddEntryToManifest(IManifest manifest, string path, EntryType type, string leaf = null)
        {
            // Empty pieces are dropped, so doubled or trailing separators add no levels. Path
            // "Root\A" with leaf "v (value)" gives [Root, A, v (value)]: the volume is Root,
            // directory A is reused or created, and the leaf is added under A.
            var path_parts = path.Split(new[] {Path.DirectorySeparatorChar, Path.VolumeSeparatorChar},
                                        StringSplitOptions.RemoveEmptyEntries);
            if (leaf != null)
            {
                path_parts = path_parts.Concat(new[] {leaf}).ToArray();
            }
            string volumeName = path_parts[0];
            string leafName = path_parts[path_parts.Length - 1];
            EntryContainer currentParent = AddVolumeToManifest(manifest, volumeName);

            //In case someone just want to add a volume (path is: c:\)
            if (path_parts.Length == 1)
            {
                // With only one part there is nothing but the volume, which is returned whatever
                // type was asked for.
                return currentParent;
            }
             
            // Parts between the volume and the leaf reuse existing directories, so repeated adds
            // under one key share a single parent.
            for (int i = 1; i < path_parts.Length - 1; ++i)
            {
                string evilname = path_parts[i];
                string name = evilname;
                currentParent = AddDirectoryToNode(currentParent, name);
            }

            // The leaf is always added as a new entry, without the lookup done for the middle
            // parts.
            return AddLeafEntry(currentParent, leafName, type);
        }

        /// <summary>
        /// A name that already exists as a directory is returned unchanged, so nodes added earlier
        /// keep their operation. A name holding "/" is looked up under the name Sanitize gives it.
        /// </summary>
        public DirectoryEntry AddDirectoryToNode(EntryContainer parent, string name)
        {
            //Adding a node where the name already exists. Instead of adding, we simply return the existing one.
            var entry1 = parent.GetEntry(SanitizedName(name)) as DirectoryEntry;
            if (entry1 != null)
            {
                return entry1;
            }
            var entry = parent.AddDirectoryEntry(Sanitize(name, parent.Path));
            // New intermediate directories are marked Nop with no content; AddFileNode and
            // AddEntryContainerNode set the operation only on the leaf they add.
            entry.Operation = ManifestOperation.Nop;
            entry.Content = ManifestContent.None;
            return entry;
        }

        public static ManifestNode AddLeafEntry(EntryContainer currentParent, string fileName, EntryType type)
        {
            switch (type)
            {
                case EntryType.Directory:
                    return currentParent.AddDirectoryEntry(fileName);
                case EntryType.File:
                    return currentParent.AddFileEntry(fileName);
                default:
                    throw new ArgumentException("Invalid node type:" + type);

            }
        }

        //Adding a volume, when the volume already exist (c:\)
        //We return the existing volume, and not an id.
        public static VolumeEntry AddVolumeToManifest(IManifest manifest, string volumeName)
        {
            // The volume is looked up by name, and only a VolumeEntry result counts; otherwise a
            // new volume is added.
            var entry = manifest.GetNode(volumeName) as VolumeEntry;
            if (entry == null)
            {
                return manifest.AddVolume(volumeName);
            }
            return entry;

        }

        private void AddEntryContainerNode(INativeKey key, string path, string keyName, ManifestOperation operation)
        {
            // The key's path is built from its sanitized name, so its children are filed under the
            // renamed directory. The child names are passed raw and are sanitized in the recursive
            // call.
            var keyPath = PathUtils.FullPath(path, Sanitize(keyName, path));
            var parent = AddEntryToManifest(Manifest, keyPath, EntryType.Directory) as EntryContainer;
            parent.Operation = operation;
            
            // The subkey is opened from the side that holds it and stays open until all of its
            // descendants have been recorded under the same operation.
            using (var subKey = key.OpenSubKey(keyName, Win32Defs.RegSAM.Read))
            {
                foreach (var childKeyName in subKey.GetSubKeyNames())
                {
                    AddEntryContainerNode(subKey, keyPath, childKeyName, operation);
                }
                foreach (var valueName in subKey.GetValueNames())
                {
                    AddFileNode(keyPath, valueName, operation, subKey.GetValue(valueName), null);
                }
            }
        }

        private string Sanitize(string s, string path)
        {
            if (s.IndexOf("/", StringComparison.Ordinal) == -1)
            {
                return s;
            }
            // The original name is recorded joined to its parent path on every call, so a name
            // seen twice is listed twice.
            SanitizedPaths.Add(PathUtils.FullPath(path, s));
            return SanitizedName(s);
        }

        /// <summary>
        /// The name Sanitize gives: unchanged without "/", else "a/b" becomes "a%b (sanitized)".
        /// </summary>
        private static string SanitizedName(string s)
        {
            if (s.IndexOf("/", StringComparison.Ordinal) == -1)
            {
                return s;
            }
            return s.Replace("/", "%") + " (sanitized)";
        }

        /// <summary>
        /// The constructor sets this to a new Manifest; assigning another one before Calculate
        /// collects the results there instead.
        /// </summary>
        public IManifest Manifest { get; set; }
    }
}
