using System.Linq;
using Microsoft.Win32;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Notification {
    /// <summary>
    /// Reads the volatile configuration from the registry.
    /// 
    /// From Mirage's configuration module:
    /// HKLM\SOFTWARE\Ralsalia\Mirage Desktop Service\
    /// </summary>
    public class ReadonlyVolatileConfiguration {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ReadonlyVolatileConfiguration));

        /// <summary>
        /// A missing key returns null instead of throwing, so callers must check for null before
        /// use.
        /// </summary>
        private static IRegistryKey OpenSubKey( RegistryKey root, string path, bool writable) {
            RegistryKey keyValue = root.OpenSubKey(path, writable);
            if (keyValue == null) {
                return null;
            }
            return new RealRegistryKey(keyValue);
        }

        /// <summary>
        /// Open and return the volatile configuration registry key.
        /// 
        /// @return the volatile configuration registry key.
        /// </summary>
        public static IRegistryKey OpenVolatileConfigurationSubKey() {
            // Opened read-only under HKLM, so standard users can read it.
            return OpenSubKey(Registry.LocalMachine, "SOFTWARE\\Ralsalia\\Mirage Desktop Service", false);
        }

        /// <summary>
        /// Returns the boolean value which is associated with key.
        /// </summary>
        public static bool GetBoolValue(string key, bool defaultValue) {
            // The using block accepts a null key, since disposing a null resource is skipped.
            using (IRegistryKey root = OpenVolatileConfigurationSubKey()) {
                object value = root == null ? null : root.GetValueAsObject(key);
                // Only a DWORD, which is boxed as an int, is accepted; a missing value or a string
                // such as "1" gives the default.
                if (!(value is int)) {
                    logger.TraceFormat("Failed to get Bool value {0} (no such value), returning {1}", key, defaultValue);
                    return defaultValue;
                }
                return IntToBool((int)value);
            }
        }

        private static bool IntToBool(int value) {
            // Only exactly 1 is true; 0, 2 and -1 are all false.
            return value == 1 ? true : false;
        }
    }
}
