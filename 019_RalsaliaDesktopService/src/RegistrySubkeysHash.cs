/*
 * Fingerprints registry subtrees under HKEY_LOCAL_MACHINE. For each root it walks every subkey
 * depth-first and feeds the full path of each value name and each subkey, as UTF-16 bytes, into
 * one MD5 hash, returned as uppercase hex. Only names are hashed, not value data. Roots that are
 * missing or fail to read add nothing.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using PathUtils = Ralsalia.Common.PathUtils;

using T = Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
    public class RegistrySubkeysHash
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(RegistrySubkeysHash));

        public static string CalculateHashForKeys(string[] keyPaths)
        {
            using (HashAlgorithm hasher = MD5.Create())
            {
                hasher.Initialize();

                // Roots are hashed in array order, so the same keys listed in another order give
                // another result.
                foreach (var keyPath in keyPaths)
                {
                    SafeHashSubkeys(hasher, keyPath);
                }

                // The empty final block adds no bytes but completes the hash, which Hash needs
                // before it can be read.
                hasher.TransformFinalBlock(new byte[0], 0, 0);

                var hash = hasher.Hash;
                var sb = new StringBuilder();

                foreach (byte bt in hash)
                {
                    // X2 writes each byte as two uppercase hex digits, so the 16-byte digest
                    // becomes 32 characters.
                    sb.Append(bt.ToString("X2"));
                }

                return sb.ToString();
            }
        }

        private static INativeKey OpenSubKey(string keyPath)
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.Read);
        }

        private static void SafeHashSubkeys(HashAlgorithm hasher, string keyPath)
        {
            // A failure inside a subtree is logged and skipped, so sibling keys and later roots
            // are still hashed.
            try
            {
                UnsafeHashSubkeys(hasher, keyPath);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to hash {0}: {1}", keyPath, ex.Message);
            }
        }

        private static void UnsafeHashSubkeys(HashAlgorithm hasher, string keyPath)
        {
            using (var key = OpenSubKey(keyPath))
            {
                if (key == null)
                {
                    return;
                }

                var valueNames = key.GetValueNames();

                foreach (var valueName in valueNames)
                {
                    var pathToValue = PathUtils.FullPath(keyPath, valueName);
                    AddPathToHash(hasher, pathToValue);
                }

                var subKeys = key.GetSubKeyNames();

                foreach (var subKey in subKeys)
                {
                    var subKeyPath = PathUtils.FullPath(keyPath, subKey);
                    AddPathToHash(hasher, subKeyPath);
                    // Each subkey's path enters the hash before its contents, a pre-order walk.
                    SafeHashSubkeys(hasher, subKeyPath);
                }
            }
        }

        private static void AddPathToHash(HashAlgorithm hasher, string path)
        {
            var buf = Encoding.Unicode.GetBytes(path);
            hasher.TransformBlock(buf, 0, buf.Length, null, 0);
        }
    }
}
