using System;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Copies registry values and key trees from one key path to another, below HKLM or below an
    /// open root key; kinds are kept and environment strings left unexpanded. Missing target keys
    /// are created.
    /// </summary>
    public static class ValueCloner
    {
        public static void CloneValues(string sourceKeyPath, string targetKeyPath)
        {
            CloneValues(Registry.LocalMachine, sourceKeyPath, targetKeyPath);
        }

        public static void CloneSubtree(string sourceKeyPath, string targetKeyPath)
        {
            CloneSubtree(Registry.LocalMachine, sourceKeyPath, targetKeyPath);
        }

        public static void CloneSubtree(IntPtr key, string sourceKeyPath, string targetKeyPath)
        {
            CloneSubtree(Root(key), sourceKeyPath, targetKeyPath);
        }

        public static void CloneValue(string sourceKeyPath, string targetKeyPath, string valueName)
        {
            CloneValue(Registry.LocalMachine, sourceKeyPath, targetKeyPath, valueName);
        }

        public static void CloneValue(IntPtr key, string sourceKeyPath, string targetKeyPath, string valueName)
        {
            CloneValue(Root(key), sourceKeyPath, targetKeyPath, valueName);
        }

        private static RegistryKey Root(IntPtr key)
        {
            return RegistryKey.FromHandle(new SafeRegistryHandle(key, false));
        }

        private static void CloneValues(RegistryKey root, string sourceKeyPath, string targetKeyPath)
        {
            using (var source = root.OpenSubKey(sourceKeyPath))
            using (var target = root.CreateSubKey(targetKeyPath))
            {
                foreach (var valueName in source.GetValueNames())
                {
                    Copy(source, target, valueName);
                }
            }
        }

        private static void CloneSubtree(RegistryKey root, string sourceKeyPath, string targetKeyPath)
        {
            CloneValues(root, sourceKeyPath, targetKeyPath);
            string[] subKeyNames;
            using (var source = root.OpenSubKey(sourceKeyPath))
            {
                subKeyNames = source.GetSubKeyNames();
            }
            foreach (var subKeyName in subKeyNames)
            {
                CloneSubtree(root, sourceKeyPath + "\\" + subKeyName, targetKeyPath + "\\" + subKeyName);
            }
        }

        private static void CloneValue(RegistryKey root, string sourceKeyPath, string targetKeyPath, string valueName)
        {
            using (var source = root.OpenSubKey(sourceKeyPath))
            using (var target = root.CreateSubKey(targetKeyPath))
            {
                Copy(source, target, valueName);
            }
        }

        private static void Copy(RegistryKey source, RegistryKey target, string valueName)
        {
            target.SetValue(valueName,
                source.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames),
                source.GetValueKind(valueName));
        }
    }
}
