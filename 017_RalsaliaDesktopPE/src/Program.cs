/*
 * Configures and starts the desktop agent from four command-line arguments: server address, server
 * port, SSL flag and log level. Logging is set up from the log4net config file first, so that a
 * wrong argument count and startup errors can be logged. With valid arguments, the console window
 * is minimized and loses its close, mark and select-all menu commands. The server address and SSL
 * flag are then saved into the executable's appSettings and refreshed before DesktopPeThread runs,
 * so it can read the new values. Any exception is logged, if a logger exists, and then swallowed.
 */
using System;
using System.Configuration;
using System.IO;
using System.Runtime.InteropServices;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Service.WinPE;
using log4net.Config;

namespace Ralsalia.Desktop.PE
{
    /// <summary>
    /// P/Invoke declarations for the user32 window and system-menu calls, with the command and
    /// show-state values passed to them.
    /// </summary>
    public class User32Api
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindow(IntPtr ZeroOnly, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int DeleteMenu(IntPtr hMenu, int nPosition, int wFlags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        /// <summary>
        /// Equals the literal 0 passed as DeleteMenu flags, so the second argument there names a
        /// menu item by its command ID rather than its position.
        /// </summary>
        public const int MF_BYCOMMAND = 0x00000000;
        public const int SC_CLOSE = 0xF060;
        public const int SC_MARK = 0xFFF2;
        public const int SC_SELECTALL = 0xFFF5;
        public const int SW_SHOWMINNOACTIVE = 7;
    }

    internal class Program
    {
        private static string configPath;

        private static ILogger logger;

        /// <summary>
        /// Each member's value is the index of its argument in args, and NUMBER_OF_ARGUMENTS, being
        /// last, equals the required count of 4; a new argument must go before it.
        /// </summary>
        private enum ArgumentsIndex : uint
        {
            SERVER_ADDRESS,
            SERVER_PORT,
            USE_SSL,
            LOG_LEVEL,
            NUMBER_OF_ARGUMENTS,
        }

        private static void Main(string[] args)
        {
            try
            {
                UnsafeMain(args);
            }
            catch (Exception e)
            {
                // logger is still null when InitializeLogger itself failed, and then the exception
                // is not recorded anywhere.
                if (logger != null)
                {
                    logger.Error("Caught exception on start", e);
                }

                //// No further action taken, failure to start just
                //// falls back to no-agent
            }
        }

        private static void UnsafeMain(string[] args)
        {
            InitializeLogger();

            // Exactly four arguments are required; with three, for example, usage is reported and
            // the window and config are left untouched.
            if (args.Length != (long)ArgumentsIndex.NUMBER_OF_ARGUMENTS)
            {
                PrintUsage(args);
                return;
            }

            MinimizeCmdWindow();

            // Runs before the config is saved, so a failure saving appSettings is logged at the
            // requested level.
            ApplyLogLevelSetting(args[(uint)ArgumentsIndex.LOG_LEVEL]);

            ApplyConfigSettings(args);

            DesktopPeThread desktopPeRunner = new DesktopPeThread();
            desktopPeRunner.SafeRun();
        }

        private static void PrintUsage(string[] args)
        {
            string usage = string.Format("Did not receive required number of arguments ({0}).\nArguments received: {1}", args.Length, string.Join(" ", args));
            Console.WriteLine(usage);
            logger.Error(usage);
        }

        private static void ApplyConfigSettings(string[] args)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Both appSettings keys must already exist in the executable's config file, or the
            // indexer yields no element to assign.
            config.AppSettings.Settings["serverAddress"].Value = FormatServerAddress(args);
            config.AppSettings.Settings["useSslTransport"].Value = args[(uint)ArgumentsIndex.USE_SSL];
            config.Save(ConfigurationSaveMode.Modified);

            //// this call makes the settings immediately available
            ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);
        }

        private static string FormatServerAddress(string[] args)
        {
            string server = args[(uint)ArgumentsIndex.SERVER_ADDRESS];
            string port = args[(uint)ArgumentsIndex.SERVER_PORT];

            //// no port was specified, so give back the server address alone
            if (string.IsNullOrEmpty(port))
            {
                return server;
            }

            return string.Format("{0}:{1}", server, port);
        }

        private static void MinimizeCmdWindow()
        {
            string originalConsoleTitle = Console.Title;

            //// find the windows handle, to use later
            IntPtr oldHandle = User32Api.FindWindow(IntPtr.Zero, originalConsoleTitle);

            //// sets the cmd window to a minimized state, doesn't set the focus to it
            MinimizeWindow(oldHandle);

            //// disables closing the window, and the ability to mark and select all text
            DisableCloseMarkAndSelectAll(oldHandle);
        }

        private static void MinimizeWindow(IntPtr windowHandle)
        {
            //// state 7 does: show minimized but doesn't activate or bring to front
            User32Api.ShowWindow(windowHandle, User32Api.SW_SHOWMINNOACTIVE);
        }

        private static void DisableCloseMarkAndSelectAll(IntPtr windowHandle)
        {
            IntPtr systemMenu = User32Api.GetSystemMenu(windowHandle, false);
            // Passing flags 0 selects items by command ID, matching the SC_ constants.
            User32Api.DeleteMenu(systemMenu, User32Api.SC_MARK, 0);
            User32Api.DeleteMenu(systemMenu, User32Api.SC_SELECTALL, 0);
            User32Api.DeleteMenu(systemMenu, User32Api.SC_CLOSE, 0);
        }

        private static void InitializeLogger()
        {
            configPath = LogAdapter.GetLog4NetConfigFilePath();
            XmlConfigurator.Configure(new FileInfo(configPath));
            logger = LogFactory.GetLogger(typeof(Program));
        }

        private static void ApplyLogLevelSetting(string logLevel)
        {
            try
            {
                // A level that cannot be applied only produces a warning, and startup continues.
                LogAdapter.SetLogLevel(logLevel);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Unable to apply log4net log level: {0}, {1}", logLevel, e.Message);
            }
        }
    }
}
