/*
 * Reads the system volume's entry from the MountedDevices registry key under a given prefix and
 * splits it into a 32-bit disk signature and a 64-bit partition offset. GatherSystemDiskSignature
 * opens the key, and GatherDiskSignatureBytes reads the value named after the system drive. Only a
 * 12-byte value is decoded; a missing key, a missing value or any other length returns false.
 */
using System;
using Ralsalia.Common.Logger;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
namespace Ralsalia.Desktop.Shims {
    public class DiskSignature {
        private const int SignatureAndOffsetLength = 12;

        private static ILogger logger = LogFactory.GetLogger(typeof(DiskSignature));

        public static bool GatherSystemDiskSignature(string prefix,
            out UInt32 signature, out UInt64 partitionOffset) {
            // Zeroed first, so callers see 0 in both outputs whenever false is returned.
            signature = 0;
            partitionOffset = 0;

            string path = PathUtils.FullPath(prefix, "\\MountedDevices");
            using (INativeKey key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE,
                 path, Win32Defs.RegSAM.Read)) {
                if (key == null) {
                    logger.WarnFormat("Can't open MountedDevices key");
                    return false;
                }

                byte[] diskSignatureBytes = GatherDiskSignatureBytes(key);

                if (diskSignatureBytes == null) {
                    logger.WarnFormat("Disk signature is null");
                    return false;
                }

                if (diskSignatureBytes.Length != SignatureAndOffsetLength) {
                    logger.DebugFormat("Not an MBR signature length, detected length {0}",
                        diskSignatureBytes.Length);
                    return false;
                }

                // Bytes 0 to 3 give the signature and bytes 4 to 11 the offset, read by
                // BitConverter in the machine's byte order.
                signature = BitConverter.ToUInt32(diskSignatureBytes, 0);
                partitionOffset = BitConverter.ToUInt64(diskSignatureBytes, 4);
                return true;
            }
        }

        private static byte [] GatherDiskSignatureBytes(INativeKey key) {

            if (key == null) {
                return null;
            }

            // For a system folder of "C:\Windows\System32", this asks for the value
            // "\DosDevices\C:".
            string keyName = ("\\DosDevices\\" + GetSystemVolume());
            NativeRegistryValue value = key.GetValue(keyName);
            return value == null ? null : value.data;
        }

        // return volume of system, specified as "C:" for example.
        private static string GetSystemVolume() {
            int length = "C:".Length;

            string systemFolderPath = T.Self.GetFolderPath(Environment.SpecialFolder.System);
            // Keeps only the first two characters, the drive letter and colon.
            return systemFolderPath.Substring(0, length);
        }
    }
}
