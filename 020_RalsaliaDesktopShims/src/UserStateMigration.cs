using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common.Logger;
using Ralsalia.Common;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Runs the user-state migration script after an OS migration. First it moves long-named
    /// profile folders out of the old profiles location and cleans the live machine.
    /// </summary>
    public class UserStateMigration
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(UserStateMigration));
        private readonly IEventLogger eventLogger = T.Self.GetEventLogger();
        private string windowsOldProfilesPath;
        private string longProfilesPath;
        private ManualProgressToken progressToken;
        private int logCounter;

        public static void MigrateState(string cvdProfilesPath, IStartupReport report)
        {
            new UserStateMigration(cvdProfilesPath, report).Migrate();
        }

        public UserStateMigration(string cvdProfilesPath, IStartupReport report)
        {
            // This takes the first Constants.Volume.Length characters of the system folder path.
            string systemVolume = GetSystemVolume(); // e.g. "C:"
            SetupProgressToken(report);
            windowsOldProfilesPath = PathUtils.FullPath(
                systemVolume, Constants.WindowsOldDirectory,
                PathUtils.PathWithoutVolume(cvdProfilesPath));
            longProfilesPath = PathUtils.FullPath(systemVolume, 
                Constants.WindowsOldDirectory,
                Constants.LongProfilesDirectory);
        }

        private void SetupProgressToken(IStartupReport report)
        {
            progressToken = new ManualProgressToken();
            // The total is fixed at 100, so the byte count reads as a percentage.
            progressToken.SetTotalBytes(100);
            report.SetIgnitionStepProgressToken(progressToken);
        }

        private static string GetSystemVolume()
        {
            int length = Constants.Volume.Length;
            string systemDir = T.Self.GetFolderPath(Environment.SpecialFolder.System);
            return systemDir.Substring(0, length);
        }

        private void Migrate()
        {
            eventLogger.LogOperationProgress(System.Diagnostics.EventLogEntryType.SuccessAudit, EventCodes.MinorCode.CLIENT_PROGRESS_WAITING_FOR_USMT, String.Empty);
            EvacuateLongProfiles();
            CleanCorruptedUserProfiles();
            // When the script fails, HandleUsmtFailiure may throw to request a reboot retry. In
            // that case the flags below are left set, so the retry runs the migration again.
            RunUsmt(); // This can throw exceptions
            ClearRunUsmtFlag();
        }

        private void CleanCorruptedUserProfiles()
        {
            try
            {
                T.Self.CleanLiveMachine();
            }
            catch (Exception exc) // Cleaning the live machine is not critical.
            {
                logger.WarnFormat("caught exception: {0}", exc);
            }
        }

        private void ClearRunUsmtFlag()
        {
            IVolatileConfiguration vconfig = T.Self.GetVolatileConfiguration();
            vconfig.SetBoolValue(Constants.WinOsMigrationRunUsmt, false);
            vconfig.SetBoolValue(Constants.UsmtRetryAlreadyRequested, false);
        }

        private void RunUsmt()
        {
            string executable = PathUtils.FullPath(
                PathUtils.DirName(T.Self.MyExecutablePath()), 
                Constants.UsmtScriptFile);

            T.Self.SetEnvironmentVariable(Constants.CommitOperationEnv, 
                T.Self.GetContainer().NextCommitOperation.ToString());

            int exitCode = -1;
            bool stuck = T.Self.ShellExecuteTillQuitWithPoll(executable,
                String.Empty,
                Timeout(Constants.UsmtScriptTimeoutConfiguration),
                UpdateUsmtProgress,
                new TimeSpan(5 * TimeSpan.TicksPerSecond),
                out exitCode);
            // A stuck script is logged, but the flags are still cleared and no retry is requested.
            if (stuck)
            {
                LogError(EventCodes.MinorCode.RUNNING_USMT_TIMED_OUT, 0);
                return;
            }
            if (exitCode == 0) return;

            HandleUsmtFailiure(exitCode);
        }

        private void HandleUsmtFailiure(int exitCode)
        {
            LogError(EventCodes.MinorCode.RUNNING_USMT_FAILED_RANGE, exitCode);

            // Wait just in case. This is a unique situation where we actually expect a reboot
            // during our execution, so let's use it to go to the reboot sequence earlier.
            T.Self.GetQuitEvent().WaitOnQuitEvent(Constants.UsmtWaitOnQuitTimeout);

            IVolatileConfiguration vconfig = T.Self.GetVolatileConfiguration();
            bool retried = vconfig.GetBoolValue(Constants.UsmtRetryAlreadyRequested, false);
            // Only one retry is requested. A second failure is logged and migration continues with
            // the flags cleared.
            if (retried)
            {
                logger.Debug("USMT retry was already requested, not throwing");
                return;
            }

            vconfig.SetBoolValue(Constants.UsmtRetryAlreadyRequested, true);
            throw new ShimActionRequiredException(EventCodes.MajorCode.RUNNING_USMT_FAILED,
                EventCodes.MinorCode.RUNNING_USMT_FAILED_RANGE,
                RebootRequestType.Migration);
        }

        public void UpdateUsmtProgress()
        {
            progressToken.ByteCount = (ulong)T.Self.CalculateUsmtProgressPercent();

            // The callback fires every 5 seconds, so logging every fifth call traces progress
            // about every 25 seconds.
            if ((logCounter % 5) == 0)
            {
                logger.TraceFormat("UpdateUsmtProgress: {0}/{1}",
                                    progressToken.ByteCount, progressToken.TotalBytes);
            }
            ++logCounter;
        }

        private TimeSpan Timeout(string configurationKey)
        {
            int timeoutInSeconds = T.Self.GetConfiguration().GetConfigInt(configurationKey);
            // The configured value is in seconds. For example, 600 gives a 10 minute timeout.
            return new TimeSpan(timeoutInSeconds * TimeSpan.TicksPerSecond);
        }

        private void LogError(EventCodes.MinorCode minor, int exitCode)
        {
            string description = GetErrorMessage(exitCode);
            T.Self.GetEventLogger().Log(System.Diagnostics.EventLogEntryType.Error, 
                EventCodes.MajorCode.RUNNING_USMT_FAILED, 
                minor, 
                description);
        }

        private string GetErrorMessage(int exitCode)
        {
            try
            {
                string log = GetUsmtResultLogString();
                string messageTemplate = Ralsalia.Common.Resources.EventCode.GetDesktopMessage(14001);

                // We must trim the message down due to the event log size limitation
                if (log.Length > 65000)
                {
                    log = log.Substring(0, 65000);
                    messageTemplate = Ralsalia.Common.Resources.EventCode.GetDesktopMessage(14003);
                }

                return string.Format(messageTemplate, exitCode, log);
            }
            catch (Exception exc)
            {
                string messageTemplate = Ralsalia.Common.Resources.EventCode.GetDesktopMessage(14002);
                return string.Format(messageTemplate, exitCode, exc.Message);
            }
        }

        private static string GetUsmtResultLogString()
        {
            string logFileName = PathUtils.FullPath(T.Self.GetSystemTempPath(), Constants.UsmtResultLogFile);
            // Every share mode is allowed so the log can still be read while another process holds
            // it open.
            using (var reader = T.Self.CreateBinaryStreamReader(logFileName, ShareOnAll()))
            {
                return new UTF8Encoding().GetString(reader.ReadAllBytes());
            }
        }

        private static Win32Defs.FILE_SHARE ShareOnAll()
        {
            return Win32Defs.FILE_SHARE.FILE_SHARE_READ | Win32Defs.FILE_SHARE.FILE_SHARE_WRITE | Win32Defs.FILE_SHARE.FILE_SHARE_DELETE;
        }

        private void EvacuateLongProfiles()
        {
            IEnumerable<Win32Defs.FileSystemEntryInfo> oldProfilesEnum = T.Self.GetDirectoryEnumerable(windowsOldProfilesPath, "*");
            IWin32FileSystem fs = T.Self.GetWin32FileSystem();
            // The target folder is created even when no profile needs moving.
            fs.CreateDirectory(longProfilesPath);

            foreach (Win32Defs.FileSystemEntryInfo entry in oldProfilesEnum)
            {
                if (!IsLongProfile(entry))
                {
                    continue;
                }
                string oldProfilePath = PathUtils.FullPath(windowsOldProfilesPath, entry.cFileName);
                string newProfilePath = PathUtils.FullPath(longProfilesPath, entry.cFileName);
                logger.DebugFormat("Moving {0} to {1}", oldProfilePath, newProfilePath);
                fs.MoveFileSafe(oldProfilePath, newProfilePath);
            }
        }
        
        private bool IsLongProfile(Win32Defs.FileSystemEntryInfo entry)
        {
            // Only directories whose names reach the length threshold count as long profiles.
            // Files are never moved.
            return (entry.dwFileAttributes & Win32Defs.FILE_ATTRIBUTE_DIRECTORY) == Win32Defs.FILE_ATTRIBUTE_DIRECTORY &&
                    entry.cFileName.Length >= Constants.LongProfileNameLengthThreshold;
        }
    }
}
