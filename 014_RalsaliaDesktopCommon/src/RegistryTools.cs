/*
 * Reads, writes, backs up and restores registry values under a given root, and walks a subtree
 * under HKEY_LOCAL_MACHINE to collect key paths. The read methods open keys read-only and return
 * null or do nothing when a key can't be opened; the write methods go through CreateNativeKey with
 * full access. The recursive walk checks the quit event and throttles I/O once for each child key.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Common
{
    public class RegistryTools
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RegistryTools));

        public static bool DoesKeyExist(IntPtr key, string subkeyPath)
        {
            using (var subKey = T.Self.OpenNativeKey(key, subkeyPath, Win32Defs.RegSAM.Read))
            {
                // True whenever OpenNativeKey gives a key for read access.
                return (subKey != null);
            }
        }

        /// <summary>
        /// Returns null both for a missing key and for a missing value, so callers can't tell the
        /// two cases apart.
        /// </summary>
        public static string GetRegistryStringValue(IntPtr key, string subkeyPath, string valueName)
        {
            using (var subKey = T.Self.OpenNativeKey(key, subkeyPath, Win32Defs.RegSAM.Read))
            {
                if (subKey == null)
                {
                    return null;
                }

                var value = subKey.GetValue(valueName);
                if (value == null)
                {
                    return null;
                }
                return NativeRegistryValue.AsString(value);
            }
        }

        public static void SetRegistryValue(IntPtr key, string subkeyPath, NativeRegistryValue value)
        {
            using (var subKey = T.Self.CreateNativeKey(key, subkeyPath, Win32Defs.RegSAM.AllAccess))
            {
                subKey.SetValue(value);
            }
        }

        public static void SetRegistryValueWithBackup(IntPtr key, string subkeyPath, NativeRegistryValue value)
        {
            using (var subKey = T.Self.CreateNativeKey(key, subkeyPath, Win32Defs.RegSAM.AllAccess))
            {
                // The backup must be taken before SetValue; otherwise it would store the new value
                // instead of the old one.
                T.Self.BackupRegistryValue(subKey, value.name);
                subKey.SetValue(value);
            }
        }

        public static void DeleteRegistryValue(IntPtr key, string subkeyPath, string valueName)
        {
            using (var subKey = T.Self.CreateNativeKey(key, subkeyPath, Win32Defs.RegSAM.AllAccess))
            {
                subKey.DeleteValue(valueName);
            }
        }
        
        /// <summary>
        /// Unlike the write methods, it opens rather than creates the key, and it does nothing when
        /// the key is missing.
        /// </summary>
        public static void RestoreRegistryValue(IntPtr key, string subkeyPath, string valueName)
        {
            using (var subKey = T.Self.OpenNativeKey(key, subkeyPath, Win32Defs.RegSAM.AllAccess))
            {
                if (subKey == null)
                {
                    return;
                }
                T.Self.RestoreRegistryValue(subKey, valueName);
            }                        
        }

        private static INativeKey OpenSubKey(string keyPath)
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.Read);
        }

        /// <summary>
        /// Returns full paths in pre-order: for a parent P whose child A holds B, FullPath(P, A) is
        /// considered before the path of B below it. The predicate only filters what gets added;
        /// every subkey is descended into whether it matches or not, and P itself is never added. A
        /// missing parent gives an empty list.
        /// </summary>
        public static List<string> CollectSubKeyNamesRecursively(string parentKeyPath, Func<string, bool> predicate)
        {
            var subKeyNamesList = new List<string>();
            using (var key = OpenSubKey(parentKeyPath))
            {
                if(key == null)
                {
                    return subKeyNamesList;
                }
                var subKeysNames = key.GetSubKeyNames();
                foreach(var subKeyName in subKeysNames)
                {
                    // A QuitEventException thrown here escapes to the caller, whereas exceptions
                    // from nested levels are caught in SafeCollectSubKeyNamesRecursively.
                    T.Self.GetQuitEvent().CheckQuitEvent();
                    T.Self.GetThrottler().ThrottleIo();
                    CollectSingleSubKeyNames(parentKeyPath, subKeyName, subKeyNamesList, predicate);
                }
            }
            return subKeyNamesList;
        }

        private static void CollectSingleSubKeyNames(string parentKeyPath, string subKeyName, List<string> subKeyNamesList, Func<string, bool> predicate)
        {
            var fullSubKeyPath = PathUtils.FullPath(parentKeyPath, subKeyName);
            if (predicate(fullSubKeyPath))
            {
                subKeyNamesList.Add(fullSubKeyPath);
            }
            subKeyNamesList.AddRange(SafeCollectSubKeyNamesRecursively(fullSubKeyPath, predicate));
        }

        /// <summary>
        /// A failure anywhere below fullSubKeyPath drops only that subtree. It is logged at trace
        /// level, and the walk goes on with the next sibling.
        /// </summary>
        private static IEnumerable<string> SafeCollectSubKeyNamesRecursively(string fullSubKeyPath, Func<string, bool> predicate)
        {
            try
            {
                return T.Self.CollectSubKeyNamesRecursively(fullSubKeyPath, predicate);
            }
            catch (Exception ex)
            {
                logger.TraceFormat("CollectSubKeyNamesRecursively Could not collect subkeys from {0} key: {1}", fullSubKeyPath, ex.Message);
                return new List<string>();
            }
        }
    }
}
