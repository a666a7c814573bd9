using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Wraps the live boot configuration store, loaded as the registry hive HKLM\BCD00000000, and
    /// the per-object element keys beneath its Objects key.
    /// </summary>
    public class BcdUtils : IBcdUtils
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BcdUtils));

        /// <summary>
        /// Public entry point that never throws; any failure is logged and returned as null, so
        /// callers must null-check.
        /// </summary>
        public INativeKey OpenObjectsKey(string path)
        {
            try
            {
                return UnsafeOpenObjectsKey(path);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to open path {0}, error: {1}", path, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Despite the name this also catches and returns null, so the outer catch in
        /// OpenObjectsKey only sees exceptions from logging.
        /// </summary>
        private INativeKey UnsafeOpenObjectsKey(string path)
        {
            try
            {
                return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, path,
                    Win32Defs.RegSAM.Read);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to open path {0}, error: {1}", path, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Prefers the UEFI store location and falls back to the legacy BIOS one. The fallback path
        /// is returned without checking that it exists, so a missing store surfaces later when the
        /// hive is loaded.
        /// </summary>
        public string GetLiveBcdPath()
        {
            var fileSystem = T.Self.GetWin32FileSystem();
            string systemPartitionGlobal = GlobalRootSystemPartitionPath();
            string withEfi = PathUtils.FullPath(systemPartitionGlobal, @"EFI\Microsoft\Boot\BCD");
            if (fileSystem.FileExists(withEfi))
            {
                return withEfi;
            }
            return PathUtils.FullPath(systemPartitionGlobal, @"Boot\BCD");
        }

        private string GlobalRootSystemPartitionPath()
        {
            // The system partition path is prefixed with the GLOBALROOT namespace so Win32 file
            // calls can reach a partition that has no drive letter.
            return PathUtils.FullPath(@"\\?\GLOBALROOT", T.Self.SeekSystemPartitionPath());
        }

        /// <summary>
        /// Gets the BCD root element's name
        /// </summary>
        /// <param name="loadedBcdObjectsPath">
        /// Path of the Objects registry key
        /// </param>
        /// <returns>
        /// always returns a namelist that can contain zero or more items
        /// </returns>
        public IList<string> GetBcdRootElements(string loadedBcdObjectsPath)
        {
            var devicesList = new List<string>();
            using (var key = UnsafeOpenObjectsKey(loadedBcdObjectsPath))
            {
                if (null == key)
                {
                    // Returns an empty collection instead of null, so callers can enumerate the
                    // result without a null check.
                    return new System.Collections.ObjectModel.Collection<string>();
                }
                // Subkey names under Objects are the object GUIDs, and the list is filled only
                // while the key is still open.
                devicesList.AddRange(key.GetSubKeyNames());
            }
            return devicesList;
        }

        /// <summary>
        /// Nuke an element from every object in the bcd
        /// </summary>
        /// <param name="loadedBcdObjectsPath">
        /// Path of the Objects registry key
        /// </param>
        /// <param name="bcdElementToNuke">
        /// BCD element that should be nuked
        /// </param>
        public void NukeBcdElement(string loadedBcdObjectsPath,
            string bcdElementToNuke)
        {
            using (var key = UnsafeOpenObjectsKey(loadedBcdObjectsPath))
            {
                if (null == key)
                {
                    // A missing or unopenable store is treated as nothing to remove, with no error
                    // reported.
                    return;
                }
                foreach (string bcdObject in key.GetSubKeyNames())
                {
                    // Removes the element from every object whether or not that object has it;
                    // what happens for an absent key depends on NukeRegistryKey.
                    NukeSingleBcdElement(loadedBcdObjectsPath, bcdElementToNuke,
                        bcdObject);
                }
            }
        }

        private void NukeSingleBcdElement(string loadedBcdObjectsPath,
            string bcdElementToNuke, string bcdObject)
        {
            string regPath = GetBcdElementRegistryPath(loadedBcdObjectsPath,
                bcdElementToNuke, bcdObject);
            logger.DebugFormat("Nuking {0}", regPath);
            T.Self.NukeRegistryKey(regPath);
        }

        /// <summary>
        /// Nuke a matching element from the bcd
        /// The matching is done on the value of the "element"
        /// </summary>
        /// <param name="loadedBcdObjectsPath">
        /// Path of the Objects registry key
        /// </param>
        /// <param name="bcdElementToNuke">
        /// BCD element that should be nuked
        /// </param>
        /// <param name="elementRuleDictionary">
        /// Composite rule by which to remove BCD elements.
        /// The algorithm checks if the rules are applicable for a given BCD object
        ///</param>
        public void NukeMatchingBcdElement(string loadedBcdObjectsPath,
            string bcdElementToNuke,
            Dictionary<string, string> elementRuleDictionary)
        {
            using (var key = UnsafeOpenObjectsKey(loadedBcdObjectsPath))
            {
                if (null == key)
                {
                    return;
                }
                foreach (string bcdObject in key.GetSubKeyNames())
                {
                    // An object is changed only when every rule in the dictionary matches it. An
                    // empty dictionary matches every object, so the call then behaves like
                    // NukeBcdElement.
                    if (!NukeRulesApply(loadedBcdObjectsPath, bcdObject,
                            elementRuleDictionary))
                    {
                        continue;
                    }
                    NukeSingleBcdElement(
                        loadedBcdObjectsPath, bcdElementToNuke, bcdObject);
                }
            }
        }

        private bool NukeRulesApply(string loadedBcdPath, string bcdObject,
            Dictionary<string, string> elementRuleDictionary)
        {
            string objectElementsPath = GetBcdObjectElementsPath(
                loadedBcdPath, bcdObject);
            using (var objectElements = T.Self.OpenNativeKey(
                Win32Defs.HKEY_LOCAL_MACHINE,
                objectElementsPath,
                Win32Defs.RegSAM.Read))
            {
                if (null == objectElements)
                {
                    // An object with no Elements subkey never matches, so it is left untouched.
                    return false;
                }
                if (!NukeRulesApplyToNativeKey(
                        elementRuleDictionary, objectElements))
                {
                    return false;
                }
            }
            return true;
        }

        private bool NukeRulesApplyToNativeKey(
            Dictionary<string, string> elementRuleDictionary,
            INativeKey objectElements)
        {
            // All rules are combined with AND; the first failing rule stops evaluation for this
            // object.
            foreach (string desiredElementName in elementRuleDictionary.Keys)
            {
                if (!CompareNukeRule(elementRuleDictionary, objectElements, desiredElementName))
                {
                    return false;
                }
            }
            return true;
        }

        private bool CompareNukeRule(Dictionary<string, string> elementRuleDictionary,
                                     INativeKey objectElements,
                                     string desiredElementName)
        {
            using (var desiredElement = objectElements.OpenSubKey(
                desiredElementName,
                Win32Defs.RegSAM.Read))
            {
                if (null == desiredElement)
                {
                    // A rule that names an element the object lacks counts as a mismatch, not an
                    // error.
                    return false;
                }
                var elementNativeValue = desiredElement.
                    GetValue("Element");
                if (null == elementNativeValue)
                {
                    return false;
                }
                string actualElementValue = NativeRegistryValue.AsString(elementNativeValue);
                // Substring match that ignores case, so a rule value of "winload" matches an
                // Element value such as "\Windows\system32\winload.efi". An empty rule value
                // matches any present Element.
                if (actualElementValue.IndexOf(elementRuleDictionary[desiredElementName], StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        private string GetBcdObjectElementsPath(string loadedBcdObjectsPath,
                                                string bcdObject)
        {
            // Yields Objects\{object}\Elements, the parent key of every element subkey of that
            // object.
            return PathUtils.FullPath(loadedBcdObjectsPath, bcdObject, "Elements");
        }

        private string GetBcdElementRegistryPath(string loadedBcdObjectsPath,
            string bcdElementToNuke, string bcdObject)
        {
            string bcdElementsPath = GetBcdObjectElementsPath(loadedBcdObjectsPath, bcdObject);
            return PathUtils.FullPath(bcdElementsPath, bcdElementToNuke);
        }

        /// <summary>
        /// UnLoads live BCD registry hive
        /// </summary>
        public bool UnloadLiveBcd()
        {
            try
            {
                // Only Win32Exception is caught here, so any other failure from the unload call
                // propagates to the caller.
                UnsafeUnloadLiveBcd();
                return true;
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                logger.WarnFormat("Unable to unload live BCD hive, error: {0}", e.Message);
                return false;
            }
        }

        private void UnsafeUnloadLiveBcd()
        {
            logger.Debug("Unloading BCD hive");
            // This name must be the same as the one used in LoadLiveBcdUnsafe, UnsafeSaveLiveBcd
            // and the locale path, otherwise they act on different keys.
            T.Self.GetWin32Registry().RegUnLoadKey(
                Win32Defs.HKEY_LOCAL_MACHINE,
                "BCD00000000");
        }

        /// <summary>
        /// Loads live BCD registry hive
        /// </summary>
        public bool LoadLiveBcd()
        {
            try
            {
                // Any exception is caught here, unlike UnloadLiveBcd. Loading fails when the name
                // is already mounted, which is why RefreshLiveBcdHive unloads first.
                LoadLiveBcdUnsafe();
                return true;
            }
            catch (Exception e)
            {
                logger.WarnFormat("LoadLiveBcd failed, error: {0}", e.Message);
                return false;
            }
        }

        public void SaveLiveBcd(string targetPath)
        {
            try
            {
                UnsafeSaveLiveBcd(targetPath);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                string msg = string.Format(
                    "Error while trying to save live BCD: {0}", targetPath);
                // Save failures are logged but not reported, so callers cannot tell whether
                // targetPath was written.
                logger.Warn(msg, e);
            }
        }

        private static void UnsafeSaveLiveBcd(string targetPath)
        {
            using (var key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE,
                "BCD00000000",
                Win32Defs.RegSAM.Read))
            {
                if (null == key)
                {
                    // If the hive is not loaded, nothing is saved and no file is created.
                    return;
                }
                string dirName = PathUtils.DirName(targetPath);
                // The target directory is created first because saving a key to a file does not
                // create missing folders.
                T.Self.GetWin32FileSystem().CreateDirectory(dirName);
                // Snapshot of the hive as it is at this moment; changes made later are not
                // included.
                key.SaveToFile(targetPath);
            }
        }

        private void LoadLiveBcdUnsafe()
        {
            string bcdFilePath = GetLiveBcdPath();
            T.Self.GetWin32Registry().RegLoadKey(
                Win32Defs.HKEY_LOCAL_MACHINE,
                "BCD00000000",
                bcdFilePath);
        }

        /// <summary>
        /// Get BCD's Locale
        /// </summary>
        public string GetLiveBcdLocale()
        {
            try
            {
                return GetLiveBcdLocaleUnsafe();
            }
            catch (Exception e)
            {
                logger.WarnFormat(
                    "Unable to find BCD locale, using 'en-US' instead, error: {0}",
                    e.Message);
                // BCD is shared across all locales so there must have been 
                // some error for us to get back bad locale value, most 
                // likely locale was not properly inserted to the registry
                return "en-US";
            }
        }

        private string GetLiveBcdLocaleUnsafe()
        {
            RefreshLiveBcdHive();
            return GetLiveBcdLocaleFromRegistry(
                ComposeLiveBcdLocaleRegistryPath());
        }

        private void RefreshLiveBcdHive()
        {
            // Unload then load forces the hive to be reread from the store file. Both calls
            // swallow their own errors, so a failed refresh shows up as the locale lookup
            // throwing, which is then handled by the default.
            T.Self.GetBcdUtils().UnloadLiveBcd();
            T.Self.GetBcdUtils().LoadLiveBcd();
        }

        private string GetLiveBcdLocaleFromRegistry(
            string liveBcdLocaleRegPath)
        {
            using (var key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE,
                liveBcdLocaleRegPath,
                Win32Defs.RegSAM.AllAccess))
            {
                if (null == key)
                {
                    throw new Exception("Empty or missing BCD locale subkey");
                }
                // Locale is stored in the Element value        
                var data = key.GetValue("Element");
                string locale = NativeRegistryValue.AsString(data);
                if (string.IsNullOrEmpty(locale))
                {
                    // A null or empty value throws so that GetLiveBcdLocale falls back to "en-US".
                    throw new Exception("Empty or missing BCD locale value");
                }
                return locale;
            }
        }

        private string ComposeLiveBcdLocaleRegistryPath()
        {
            // Fixed object GUID and element id where the store keeps the locale string in the
            // Element value.
            return PathUtils.FullPath(
                "BCD00000000",
                "Objects",
                "{9dea862c-5cdd-4e70-acc1-f32b344d4795}",
                "Elements",
                "12000005");
        }
    }

}
