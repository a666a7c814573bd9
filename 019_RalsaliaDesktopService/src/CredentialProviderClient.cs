/*
 * Writes a localized ignition-progress message to a credential provider's named pipe while the
 * container is starting up. UpdateStatus returns early unless the enableCredentialProvider switch
 * is on and the container is in startup. It then gets the encoded buffer from T.Self, opens the
 * pipe only if it already exists, and writes the buffer in one WriteFile call. GetStatusBuffer
 * builds the message as newline-terminated lines and encodes it as UTF-16 little-endian without a
 * byte order mark. A static counter makes every tenth status log at trace level and the rest at
 * verbose.
 */
using System;
using System.IO.Pipes;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop;
using Ralsalia.Desktop.Common;
using Microsoft.Win32.SafeHandles;

namespace Ralsalia.Desktop.Service
{
    public class CredentialProviderClient
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(CredentialProviderClient));
        private static UnicodeEncoding encoding = new UnicodeEncoding();
        /// <summary>
        /// Added when there is no status line, so the message always has three lines.
        /// </summary>
        private const String emptyLine = " ";
        private const UInt32 fileGenericWrite = 0x120116;
        /// <summary>
        /// Counts LogStatus calls across the process. Its value modulo 10 chooses the log level.
        /// </summary>
        private static long logCounter = 0;

        public static void UpdateStatus(DesktopServiceStatus status)
        {
            if(!IsCredentialProviderEnabled())
            {
                return;
            }
            if(!T.Self.GetContainer().InStartup)
            {
                return;
            }
            uint bytesWritten;
            var toWrite = T.Self.GetCredentialProviderStatusBuffer(status);
            // OPEN_EXISTING fails when no pipe server is listening. An invalid handle then ends
            // the update without writing. The using block closes the handle.
            using(var pipeHandle = OpenPipe())
            {
                if(pipeHandle.IsInvalid)
                {
                    return;
                }
                // The byte count written is not checked.
                T.Self.GetWin32Api().WriteFile(pipeHandle.DangerousGetHandle(), toWrite, (UInt32)toWrite.Length, out bytesWritten, IntPtr.Zero);
                
            }
        }

        private static bool IsCredentialProviderEnabled()
        {
            return T.Self.GetConfiguration().GetConfigBool("enableCredentialProvider");
        }

        private static SafeFileHandle OpenPipe()
        {
            // The access mask passed here is fileGenericWrite, with read and write sharing.
            return T.Self.GetWin32Api().CreateFileWithoutPrepend("\\\\.\\pipe\\MirageCredentialProvider",
                fileGenericWrite,
                (uint)(Win32Defs.FILE_SHARE.FILE_SHARE_READ | Win32Defs.FILE_SHARE.FILE_SHARE_WRITE),
                IntPtr.Zero,
                (uint)Win32Defs.CREATION_DISPOSITION.OPEN_EXISTING,
                Win32Defs.FILE_ATTRIBUTE_NORMAL,
                IntPtr.Zero);
        }

        public static byte[] GetStatusBuffer(DesktopServiceStatus status)
        {
            var credentialString = PrepareCredentialString(status);
            return encoding.GetBytes(credentialString);
        }

        private static void LogStatus(string s, DesktopServiceStatus status)
        {
            var progress = status.ignitionProgress == null ? "null" : String.Format("{0}/{1}", status.ignitionProgress.currentBytes, status.ignitionProgress.totalBytes);
            // Calls 0, 10, 20 and so on log at trace level. All others log at verbose.
            if (logCounter % 10 == 0)
            {
                logger.TraceFormat( "LogStatus: {0} Progress: {1}", s, progress ); 
            } 
            else
            {
                logger.VerboseFormat( "LogStatus: {0} Progress: {1}", s, progress ); 
            }
            logCounter++;
        }

        private static string GetStatusString(DesktopServiceStatus status)
        {
            // Outside startup, or when there are no ignition steps, no status line is produced.
            if(!T.Self.GetContainer().InStartup || status.totalIgnitionSteps == 0)
            {
                return "";
            }

            if (status.ignitionProgress == null || status.ignitionProgress.totalBytes == 0)
            {
                return string.Format(GetDesktopMessage(DesktopMessageCode.CREDENTIAL_PROVIDER_STEP_FORMAT),
                    status.currentIgnitionStepIndex,
                    status.totalIgnitionSteps,
                    DesktopStateString.LocalizedIgnitionString(status));
            }

            // The double arithmetic avoids integer division, and the cast truncates. For example,
            // 250 of 1000 bytes gives 25, and 999 of 1000 gives 99.
            int percentage = (int)(100.0 * status.ignitionProgress.currentBytes / status.ignitionProgress.totalBytes);
            return string.Format(GetDesktopMessage(DesktopMessageCode.CREDENTIAL_PROVIDER_STEP_WITH_PROGRESS_FORMAT) ,status.currentIgnitionStepIndex, status.totalIgnitionSteps, DesktopStateString.LocalizedIgnitionString(status), percentage);
        }
        private static string PrepareCredentialString(DesktopServiceStatus status)
        {
            var sb = new StringBuilder();
            var statusString = GetStatusString(status);
            LogStatus(statusString, status);
            // Line order: the completing-update text, then the status line if there is one, then
            // the do-not-shut-down text, then the spacer if there is no status line.
            AppendSingleTokenLine(sb, T.Self.Rebrand(GetDesktopMessage(DesktopMessageCode.CREDENTIAL_PROVIDER_COMPLETING_UPDATE)));
            if(!IsLineEmpty(statusString))
            {
                AppendSingleTokenLine(sb, statusString);
            }
            AppendSingleTokenLine(sb, GetDesktopMessage(DesktopMessageCode.CREDENTIAL_PROVIDER_DO_NOT_SHUTDOWN));
            if(IsLineEmpty(statusString))
            {
                AppendSingleTokenLine(sb, emptyLine);
            }
            return sb.ToString();
        }

        private static bool IsLineEmpty(string line)
        {
            // Only an exact empty string counts as empty. A string of spaces does not.
            return line == string.Empty;
        }

        private static void AppendSingleTokenLine(StringBuilder sb, string s)
        {
            // Lines end with a bare "\n", not "\r\n".
            sb.AppendFormat("{0}\n", s);
        }

        private static string GetDesktopMessage(DesktopMessageCode code)
        {
            return EventCode.GetDesktopMessage((long)code);
        }
    }
}
