/*
 * During upload preparation, resets the access list of the Microsoft\Crypto\RSA\S-1-5-18 folder,
 * found under the common application data folder as resolved for the default user, to the DACL
 * from GetAdminSystemDacl. Initialize must run before Go, because Go uses the security and
 * file-system services and the path it stores. The reset happens only on Vista or later and only
 * when the folder exists. Any exception from either step is logged as a warning and swallowed, so
 * upload preparation carries on.
 */
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class FixCryptoDaclShim : IOnPrepareUpload
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(FixCryptoDaclShim));

        private IWin32Security win32Security;
        private IWin32FileSystem win32FileSystem;
        private string folderPath;

        public void OnPrepareUpload(bool isReferenceMachine)
        {
            try
            {
                Initialize();
                Go();
            }
            catch (System.Exception e)
            {
                logger.WarnFormat("OnPrepareUpload failed with error: {0}", e.Message);
            }
        }

        private void Initialize()
        {
            win32Security = T.Self.GetWin32Security();
            win32FileSystem = T.Self.GetWin32FileSystem();
            folderPath = GetFolderPath();
        }

        private void Go()
        {
            if (!NeedFix())
            {
                logger.Trace("No fix needed.");
                return;
            }

            logger.InfoFormat("Fixing DACL of [{0}].", folderPath);
            Fix();
        }

        private bool NeedFix()
        {
            // The version check runs first, so the folder is not probed on older systems.
            return IsVistaOrLater() && FolderExists();
        }

        private void Fix()
        {
            // The DACL is obtained as a native pointer, applied to the folder and then released
            // with FreeDacl.
            System.IntPtr dacl = win32Security.GetAdminSystemDacl();
            win32Security.SetFileAcl(folderPath, dacl);
            win32Security.FreeDacl(dacl);
        }

        private bool FolderExists()
        {
            return win32FileSystem.DirectoryExists(folderPath);
        }

        private static string GetFolderPath()
        {
            return PathUtils.FullPath(T.Self.GetSpecialFolderAsDefaultUser((int)System.Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Crypto\RSA\S-1-5-18");
        }

        private static bool IsVistaOrLater()
        {
            return OsVersionUtils.IsVistaOrLaterAnyBitness(T.Self.GetOsVersion());
        }
    }
}
