/*
 * Re-applies EFS encryption to directories listed in a streaming manifest, but only when the
 * volatile configuration records the last OS version as exactly "6.0". Each node that EfsUtils
 * reports as an encrypted directory is passed to EncryptFile. A failure on one directory is logged
 * as a warning and the loop moves on to the next node.
 */
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class EncryptionFix
    {
        private static ILogger logger = LogFactory.GetLogger(typeof (EncryptionFix));

        public static void Fix(IStreamingManifest manifest)
        {
            if(!IsLastOsVista())
            {
                logger.TraceFormat("Last OS is not Vista, no need to re-encrypt.");
                return;
            }

            IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();

            // Directory encryption is recursive.
            // We don't handle encrypted files inside encrypted directories.
            foreach (ManifestNode node in manifest)
            {
                if (EfsUtils.IsEncryptedDirectory(node))
                {
                    SafeEncryptDirectory(win32FileSystem, node.Path);
                }
            }
        }

        private static bool IsLastOsVista()
        {
            // A missing LastOsVersion falls back to the empty string, which fails the comparison,
            // so Fix returns without touching the manifest. A value such as "6.1" is also skipped,
            // because the match is exact.
            string version = T.Self.GetVolatileConfiguration().GetStringValue("LastOsVersion", "");
            return (version == "6.0");
        }

        private static void SafeEncryptDirectory(IWin32FileSystem win32FileSystem, string path)
        {
            try
            {
                logger.TraceFormat("Re-encrypting directory: {0}", path);
                win32FileSystem.EncryptFile(path);
            }
            catch (System.Exception e)
            {
                logger.WarnFormat("Failed to re-encrypt file: {0} (error: {1})",
                                  path, e.Message);
            }
        }
    }
}
