using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Configurator.Properties;
using System.Security;

namespace Ralsalia.Desktop.Configurator
{
    /// <summary>
    /// General utils class that are used in this Configurator.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Gets the full path of the file in the Mirage installation directory.
        /// </summary>
        /// <param name="fileName">The path of the file relative to Mirage installation directory.</param>
        /// <returns>The full path of the file.</returns>
        public static string GetPathInMirageDir(string fileName)
        {
            // The install directory is taken as the folder holding this executing assembly, so
            // files resolve relative to wherever the Configurator binary lives, not the current
            // working directory.
            string dirPath = PathUtils.DirName(Assembly.GetExecutingAssembly().Location);
            return PathUtils.FullPath(dirPath, fileName);
        }

        /// <summary>
        /// Gets the full path of certain log file of this Configurator.
        /// </summary>
        /// <param name="appenderName">The appender name in the log configuration.</param>
        /// <returns></returns>
        public static string GetLogPath(string appenderName)
        {
            // The log configuration file is named after the desktop service executable plus a
            // suffix, so the Configurator reads the service's appender settings instead of its
            // own.
            string logConfigPath = GetPathInMirageDir(Resources.DESKTOP_SERVICE_EXE) + Resources.CONFIGURATION_LOG_NAME_SUFFIX;
            string logPath = LogAdapter.GetRollingFileAppenderLogPath(logConfigPath, appenderName);
            // result log path can be full path as well as relative path.
            return Path.IsPathRooted(logPath) ? logPath : GetPathInMirageDir(logPath);
        }

        /// <summary>
        /// Gets the full path of certain log file of this Configurator.
        /// </summary>
        /// <param name="logType">The type of the log.</param>
        /// <returns>The full path of the log.</returns>
        public static string GetLogPathByType(LogType logType)
        {
            // Detailed and major logs come from rolling file appenders in the log configuration,
            // while the tray notification log has a fixed path under the logs folder.
            switch (logType)
            {
                case LogType.DetailedLog:
                    return GetLogPath("RollingFileAppender");
                case LogType.MajorLog:
                    return GetLogPath("MajorRollingFileAppender");
                case LogType.Notification:
                    return GetPathInMirageDir(Resources.LOGS_DIR_RELATIVE_PATH +
                                              Resources.PATH_DELIMITER +
                                              Resources.DESKTOP_TRAY_LOG_RELATIVE_PATH);
                default:
                    // Unknown, or any value outside the enum, has no log file and throws here.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }

    /// <summary>
    /// The enum used to determine log type of certain log file.
    /// </summary>
    public enum LogType
    {
        MajorLog,
        DetailedLog,
        Notification,
        Unknown
    }

    /// <summary>
    ///     This enum determines the return value for the required value of registry after parsing registry.
    /// </summary>
    public enum RegistryType
    {
        /// <summary>
        ///     The registry parser will return the key value.
        /// </summary>
        Key,

        /// <summary>
        ///     The registry parser will return the value's value.
        /// </summary>
        Value,

        /// <summary>
        ///     The registry parser will return the data object.
        /// </summary>
        Data,
    }
}
