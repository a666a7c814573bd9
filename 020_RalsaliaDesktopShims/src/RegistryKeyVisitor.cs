/*
 * Walks an HKLM registry key depth first. At each key it reports the values, then the key itself,
 * to optional callbacks before descending into the subkeys, and either callback may be null. A key
 * that opens as null is skipped silently. Any exception inside UnsafeVisitKey is logged as a
 * warning and not rethrown.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
    public class RegistryKeyVisitor
    {
        private static ILogger logger = LogFactory.GetLogger(typeof (RegistryKeyVisitor));

        public static void VisitKey(string keyPath, Action<string, INativeKey> onKeyVisited, Action<string, NativeRegistryValue> onValueVisited)
        {
            try
            {
                UnsafeVisitKey(keyPath, onKeyVisited, onValueVisited);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to visit key: {0} Error: {1}",  keyPath, ex.Message);
            }
        }

        private static void UnsafeVisitKey(string keyPath, Action<string, INativeKey> onKeyVisited, Action<string, NativeRegistryValue> onValueVisited)
        {
            // The key stays open until its subkeys are done and is disposed on exit, so
            // onKeyVisited must not keep the INativeKey past the callback.
            using (var key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.Read))
            {
                if (key == null)
                {
                    return;    
                }

                EnumerateValues(keyPath, key, onValueVisited);

                if (onKeyVisited != null)
                {
                    onKeyVisited(keyPath, key);
                }

                EnumerateKeys(keyPath, key, onKeyVisited, onValueVisited);
            }
        }

        private static void EnumerateKeys(string keyPath, INativeKey key, Action<string, INativeKey> onKeyVisited, Action<string, NativeRegistryValue> onValueVisited)
        {
            foreach (var keyName in key.GetSubKeyNames())
            {
                // The child path is the parent path joined with the subkey name, and each child is
                // visited through T.Self.VisitKey.
                T.Self.VisitKey(PathUtils.FullPath(keyPath, keyName), onKeyVisited, onValueVisited);
            }
        }

        private static void EnumerateValues(string keyPath, INativeKey key, Action<string, NativeRegistryValue> onValueVisited)
        {
            // Values are read by index from 0 to NumValues - 1, and each is read even when
            // onValueVisited is null.
            for (var i = 0; i < key.NumValues; ++i)
            {
                var value = key.GetValue(i);

                if (onValueVisited != null)
                {
                    onValueVisited(keyPath, value);
                }
            }
        }
    }
}
