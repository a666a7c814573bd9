/*
 * Obtains a Base64 hash for the system's EFS user by encrypting an empty temporary file, which is
 * used to force the system certificate into existence, and then reading that file's EFS users. Any
 * failure yields null and a log entry, at debug level during shutdown and at warning level
 * otherwise.
 */
using System;
using System.ComponentModel;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class SystemEfsInit
    {
        private const int ErrorSystemShutdown = 1115;

        private static ILogger logger = LogFactory.GetLogger(typeof(SystemEfsInit));

        public static string GetBase64HashForSystem()
        {
            try
            {
                logger.Trace("Forcing creation of system EFS certificate");

                IWin32FileSystem fileSystem = T.Self.GetWin32FileSystem();

                string tempFile = T.Self.GetTempFileName();

                fileSystem.CreateEmptyFile(tempFile, 0, 0);
                fileSystem.EncryptFile(tempFile);

                var info = T.Self.QueryEfsUsers(tempFile);

                fileSystem.DeletePath(tempFile);

                // Only the first EFS user's hash blob is returned; the temp file has already been
                // deleted at this point.
                return Convert.ToBase64String(info.Users[0].HashBlob);
            }
            catch (Win32Exception ex)
            {
                LogWin32Exception(ex);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }

            return null;
        }

        private static void LogWin32Exception(Win32Exception e)
        {
            // A native error equal to ErrorSystemShutdown is logged at debug level only, because
            // the system is going down.
            if(e.NativeErrorCode == ErrorSystemShutdown)
            {
                logger.DebugFormat("Can't get system certificate - system is shutting down: {0}",e.Message);
                return;
            }

            LogException(e);
        }

        private static void LogException(Exception e)
        {
            logger.WarnFormat("Failed to get system certificate: {0}",e.Message);
        }
    }
}
