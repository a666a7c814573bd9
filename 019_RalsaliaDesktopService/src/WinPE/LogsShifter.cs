/*
 * Moves log output onto the C: volume, under a timestamped directory for each run.
 * AssignLoggersToSystemVolume creates the directory first. It then points six appenders of this
 * process at it and rewrites the RollingFileAppender path in the .log4net.config file of seven
 * other executables that sit beside this one. Each log keeps its file name; only the directory
 * changes.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service.WinPE
{
    public class LogsShifter
    {
        private const string BareMetalLogs = "BareMetalLogs";
        private const string ConfigFileExtension = ".log4net.config";

        public static void AssignLoggersToSystemVolume(DateTime timeStamp)
        {
            string newLogsDirectory = GetPostLetterChangeLogsDirectory(timeStamp);
            // The directory is created before any appender is redirected, so every new log path
            // already has a parent directory.
            T.Self.GetWin32FileSystem().CreateDirectory(newLogsDirectory);

            AssignSingleLoggerToSystemVolume(newLogsDirectory, "RollingFileAppender");
            AssignSingleLoggerToSystemVolume(newLogsDirectory, "MajorRollingFileAppender");
            AssignSingleLoggerToSystemVolume(newLogsDirectory, "StreamingRollingFileAppender");
            AssignSingleLoggerToSystemVolume(newLogsDirectory, "FailedFilesRollingFileAppender");
            AssignSingleLoggerToSystemVolume(newLogsDirectory, "StatRollingFileAppender");
            AssignSingleLoggerToSystemVolume(newLogsDirectory, "NetStatRollingFileAppender");

            AssignLoggerOfAnotherExecutableToSystemVolume(newLogsDirectory, "Ralsalia.Desktop.Notification.exe");
            AssignLoggerOfAnotherExecutableToSystemVolume(newLogsDirectory, "Ralsalia.Desktop.DriverStoreUtil.exe");
            AssignLoggerOfAnotherExecutableToSystemVolume(newLogsDirectory, "Ralsalia.Desktop.DriverStoreUtil32.exe");
            AssignLoggerOfAnotherExecutableToSystemVolume(newLogsDirectory, "Ralsalia.Desktop.MshelpUtil.exe");
            AssignLoggerOfAnotherExecutableToSystemVolume(newLogsDirectory, "Ralsalia.Desktop.MshelpUtil32.exe");
            AssignLoggerOfAnotherExecutableToSystemVolume(newLogsDirectory, "Ralsalia.Desktop.Configurator.exe");
            AssignLoggerOfAnotherExecutableToSystemVolume(newLogsDirectory, "Ralsalia.Desktop.Tools.exe");
        }

        private static string GetPostLetterChangeLogsDirectory(DateTime timeStamp)
        {
            // Gives c:\Ralsalia Volume Information\BareMetalLogs\<yyyy-MM-dd_HH-mm-ss>\c.
            return PathUtils.FullPath(@"c:\", "Ralsalia Volume Information", BareMetalLogs, FormatTimestamp(timeStamp), 'c'.ToString());
        }

        private static void AssignSingleLoggerToSystemVolume(string newDirectory, string logAppenderName)
        {
            // Only the directory changes: the current file name is joined to the new directory, so
            // a log named service.log ends up as <newDirectory>\service.log.
            var oldLogPath = LogAdapter.GetRollingFileAppenderFullLogPath(logAppenderName);
            var filename = PathUtils.FileName(oldLogPath);

            var newLogPath = PathUtils.FullPath(newDirectory, filename);
            LogAdapter.SetRollingFileAppenderLogPath(logAppenderName, newLogPath);
        }

        private static void AssignLoggerOfAnotherExecutableToSystemVolume(string newDirectory, string executableName)
        {
            var currentExeDir = PathUtils.DirName(T.Self.MyExecutablePath());
            // Each executable's config is expected at <this executable's
            // directory>\<name>.log4net.config, for example
            // Ralsalia.Desktop.Tools.exe.log4net.config. Only its RollingFileAppender is moved.
            var configFilePath = PathUtils.FullPath(currentExeDir, executableName + ConfigFileExtension);

            AssignSingleLoggerToSystemVolume(configFilePath, newDirectory, "RollingFileAppender");
        }

        /// <summary>
        /// This overload edits another executable's config file rather than this process's live
        /// appender. Its parameter order puts the config path first and the directory second,
        /// unlike the two-argument overload.
        /// </summary>
        private static void AssignSingleLoggerToSystemVolume(string configFilePath, string newDirectory, string logAppenderName)
        {
            var oldLogPath = LogAdapter.GetRollingFileAppenderLogPath(configFilePath, logAppenderName);
            var filename = PathUtils.FileName(oldLogPath);

            var newLogPath = PathUtils.FullPath(newDirectory, filename);
            LogAdapter.SetRollingFileAppenderLogPath(configFilePath, logAppenderName, newLogPath);
        }

        private static string FormatTimestamp(DateTime timeStamp)
        {
            return timeStamp.ToString("yyyy-MM-dd_HH-mm-ss");
        }
    }
}
