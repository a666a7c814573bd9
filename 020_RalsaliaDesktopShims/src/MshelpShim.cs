using System;
using System.Diagnostics;
using Ralsalia.Common;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Exports and registers the MS Help 2 namespaces through the MS Help utility, which runs as a
    /// 32-bit process beside the service (the help services are 32-bit COM).
    /// </summary>
    public class MshelpShim
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MshelpShim));

        public static bool EnumerateMsHelp(string path)
        {
            return ExecMsHelpUtil(Constants.MsHelpUtilExportCommand, path);
        }

        public static void RegisterMsHelp(string path)
        {
            ExecMsHelpUtil(Constants.MsHelpUtilRegisterCommand, path);
        }

        /// <summary>
        /// True when the utility ran to its end with exit code 0.
        /// </summary>
        public static bool ExecMsHelpUtil(string command, string path)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = PathUtils.FullPath(PathUtils.DirName(T.Self.MyExecutablePath()), "Ralsalia.Desktop.MshelpUtil32.exe"),
                Arguments = string.Format("{0} \"{1}\"", command, path),
                UseShellExecute = false,
            };
            int exitCode;
            bool terminated = T.Self.ExecuteTillQuit(startInfo, Constants.MsHelpUtilTimeout, out exitCode);
            logger.DebugFormat("{0} {1} returned {2} (terminated? {3})", startInfo.FileName, startInfo.Arguments, exitCode, terminated);
            return !terminated && exitCode == 0;
        }
    }
}
