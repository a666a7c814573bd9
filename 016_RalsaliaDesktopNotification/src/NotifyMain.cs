/*
 * Starts the tray notification process. It configures logging, applies WinPE arguments, allows
 * only one running GUI through a global named mutex and runs the GUI message loop on the STA main
 * thread. Before the loop it starts a thread that waits on a global quit event, builds the
 * dispatch form whose thread later serves all marshalled GUI calls, publishes the notifier and
 * schedules a timer that broadcasts TaskbarCreated. The other public static helpers are entry
 * points for recycle-bin and restore operations.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

using Ralsalia.Desktop.Tee;

using log4net.Config;

namespace Ralsalia.Desktop.Notification
{
    //----------------------------------------------------------------------------------------------------------------
    //
    // Program flow (in its simplest form):
    // Initialize Publisher for Server communication
    // Initialize Real's call back object
    //
    //----------------------------------------------------------------------------------------------------------------
    public class NotifyMain
    {
        /// <summary>
        /// Set in Main; UnsafeApplyLogLevelSetting rewrites and reloads this file.
        /// </summary>
        private static string log4netConfigPath;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(NotifyMain));
        /// <summary>
        /// Created in UnsafeMain on the thread that then runs Application.Run, so calls marshalled
        /// through it land on the GUI thread.
        /// </summary>
        private static DispatchForm dispatchForm;

        /// <summary>
        /// Stays null until UnsafeMain reaches the GUI setup, so failures before that point are
        /// written only to log4net.
        /// </summary>
        private static IEventLogger eventLogger = null;

        // Used for WaitForGuiToBeFree.
        private static Mutex guiMutex = null;

        //----------------------------------------------------------------------------------------
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                // From here on, relative paths resolve against the Windows system folder, not the
                // launch folder.
                Environment.CurrentDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);

                log4netConfigPath = LogAdapter.GetLog4NetConfigFilePath();

                ConfigureLog4Net(log4netConfigPath, args);

                // Must follow ConfigureLog4Net so its log lines are captured, and must precede
                // UnsafeMain so later ConfigurationManager reads see the saved value.
                ApplyWinPEArgsToConfigSettings(args);

                logger.Info("Desktop notification started.");

                SetUnexpectedExceptionHandler();

                UnsafeMain(args);
            }

            catch (Exception ex)
            {
                // Only exceptions thrown on this thread arrive here; exceptions left unhandled on
                // other threads reach UnexpectedExceptionHandler.
                string logMessage = "Exception caught in Main() : " + ex;

                logger.Error(logMessage);

                if (eventLogger != null)
                {
                    eventLogger.Log(EventLogEntryType.Warning, EventCodes.MajorCode.SYSTEM_TRAY_GENERAL_ERROR, EventCodes.MinorCode.NONE, logMessage);
                }
            }
        }

        /// <summary>
        /// In WinPE mode the file is read once. Otherwise log4net watches the file and reloads it
        /// when it changes, so edits apply without a restart.
        /// </summary>
        public static void ConfigureLog4Net(string path, string[] args) {
            if(HasWinPEFlag(args))
                XmlConfigurator.Configure(new FileInfo(path));
            else
                XmlConfigurator.ConfigureAndWatch(new FileInfo(path));
        }

        public static void StartRecycleBinSpecific(string path)
        {
            Desktop.T.Self.GetRecycleBinLogic().Go(new[] {path});
        }

        /// <summary>
        /// Example: "WinPeMode true DEBUG" stores "true" as useSelfKitting in the executable's
        /// config file. RefreshSection discards the cached section so that
        /// ConfigurationManager.AppSettings returns the new value within this process.
        /// </summary>
        static void ApplyWinPEArgsToConfigSettings(string[] args) {
            if(!HasWinPEFlag(args)) {
                logger.Info("Not WinPE model, will not write to config settings");
                return;
            }

            if(args.Length < 2) {
                logger.Info("Not enough arguments number, will not write to config settings");
                return;
            }

            var configuration = ConfigurationManager.OpenExeConfiguration (ConfigurationUserLevel.None);
            configuration.AppSettings.Settings["useSelfKitting"].Value = args[1];
            configuration.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection(configuration.AppSettings.SectionInformation.Name);
        }

        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlAppDomain)]
        static void SetUnexpectedExceptionHandler()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnexpectedExceptionHandler);
        }

        /// <summary>
        /// Only logs the exception; when IsTerminating is true, the runtime still ends the process
        /// after this returns.
        /// </summary>
        static void UnexpectedExceptionHandler(object sender, UnhandledExceptionEventArgs eventArgs)
        {
            string logMessage = "Unexpected exception caught (sender = " + sender
                + "eventArgs.ExceptionObject = " + eventArgs.ExceptionObject
                + "eventArgs.IsTerminating = " + eventArgs.IsTerminating + ")";

            if (logger != null)
            {
                logger.Error(logMessage);
            }

            if (eventLogger != null)
            {
                eventLogger.Log(EventLogEntryType.Warning, EventCodes.MajorCode.SYSTEM_TRAY_GENERAL_ERROR, EventCodes.MinorCode.NONE, logMessage);
            }
        }

        /* Start of Main sub-methods */
        static void UnsafeMain(string[] args)
        {
            // A relaunch passes SecondTimeAround and waits for the previous instance's mutex,
            // instead of exiting because the mutex is held.
            if(args.Length == 1 && args[0] == "SecondTimeAround") {
                logger.Info("Setting second time around.");
                Real.SetSecondTimeAround();
                WaitForGuiToBeFree();
            }
            else if(GuiAlreadyRunning()) {
                logger.Info("Gui is already running - exit.");
                return;
            }

            // Runs before any form is created, so this thread's UI culture applies to the whole
            // GUI.
            TryCultureOverride();

            var quitThread = new Thread(WaitForQuitEvent);
            quitThread.Start();

            bool isWinPEmode = AdjustForWinPeMode(args);

            dispatchForm = new DispatchForm();
            RealNotifyGuiFactory guiFactory = new RealNotifyGuiFactory(dispatchForm, isWinPEmode);

            PublishNotifier(guiFactory);

            // The returned timer is disposed when the message loop ends, which stops further
            // taskbar refreshes.
            using (ScheduleTaskbarRefresh())
            {
                eventLogger = Desktop.T.Self.GetEventLogger();

                Application.EnableVisualStyles();
                logger.Info("Starting GUI thread message loop");
                // Blocks until the GUI's main form closes.
                RunGui(guiFactory);
            }
        }

        static void RunGui(RealNotifyGuiFactory guiFactory)
        {
            Application.Run(guiFactory.NonProxiedGui);
        }

        /// <summary>
        /// Example: "WinPeMode true DEBUG" uses "DEBUG", while "WinPeMode DEBUG" uses args[1].
        /// "WinPeMode" alone leaves the level empty, which ApplyLogLevelSetting ignores. Returns
        /// true for any WinPE launch.
        /// </summary>
        static bool AdjustForWinPeMode(string[] args)
        {
            if (!HasWinPEFlag(args))
            {
                return false;
            }

            // We got some param - need to set log level. Get value
            string log_level = string.Empty;
            if (args.Length > 2)
            {
                // Its not mirage mode (may be self-kitting..), get 3rd param
                log_level = args[2];
            }
            else if (args.Length > 1)
            {
                log_level = args[1];
            }
            
            ApplyLogLevelSetting(log_level);

            logger.InfoFormat("Notification started in WinPE mode, changing log level to: {0}", log_level);
            return true;
        }

        /// <summary>
        /// Only an exact, case-sensitive "WinPeMode" as the first argument counts.
        /// </summary>
        private static bool HasWinPEFlag(string[] args) {
            if (args.Length == 0)
            {
                return false;
            }

            if (args[0] != "WinPeMode")
            {
                return false;
            }
            return true;
        }

        static void ApplyLogLevelSetting(string log_level)
        {
            try
            {
                if (string.IsNullOrEmpty(log_level))
                {
                    return;
                }

                // Any exception from reading, writing or reloading the file is logged as a warning
                // instead of ending startup.
                UnsafeApplyLogLevelSetting(log_level);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Unable to apply log4net log level: {0}, {1}", log_level, e.Message);
            }
        }

        static void UnsafeApplyLogLevelSetting(string log_level)
        {
            XmlDocument config_doc = new XmlDocument();
            // With no resolver, external entities and DTDs referenced by the file are not fetched.
            config_doc.XmlResolver = null;
            config_doc.Load(log4netConfigPath);
            // Only the root logger's level attribute is changed, and the file is saved back to
            // disk, so the new level persists.
            XmlNode xml_node = config_doc.SelectSingleNode("/configuration/log4net/root/level/@value");
            if (xml_node == null)
            {
                logger.Warn("Unable to find /configuration/log4net/root/level/@value node in log4net configuration XML, not applying log level");
                return;
            }

            xml_node.Value = log_level;
            config_doc.Save(log4netConfigPath);
            // The reload is needed because WinPE mode configured log4net without watching the
            // file.
            XmlConfigurator.Configure(new FileInfo(log4netConfigPath));
        }

        static void WaitForQuitEvent()
        {
            try
            {
                // Blocks this thread until another process sets the named event; the using block
                // disposes the handle once exit has been requested.
                using (var quitEvent = CreateQuitEvent())
                {
                    quitEvent.WaitOne();
                    logger.InfoFormat("Notification quit event signaled, exiting gracefully");

                    // Set visibility to false to remove the notification icon eagerly.
                    Desktop.T.Self.GetNotifyGui().SetVisible(false);
                    Desktop.T.Self.ExitApplication();
                }
            }
            catch (Exception e)
            {
                // If the event cannot be created or waited on, the process keeps running with no
                // quit listener.
                logger.WarnFormat("Failed to wait for quit event: {0}", e.Message);
            }
        }

        /// <summary>
        /// Auto-reset: one Set wakes one waiter and then resets the event. If the event already
        /// exists it is opened, and the Global\ prefix places the name in the namespace shared
        /// across sessions.
        /// </summary>
        static EventWaitHandle CreateQuitEvent()
        {
            const bool initialState = false; // nonsignaled for AutoReset
            const EventResetMode autoResetEvent = EventResetMode.AutoReset;
            const string quitEventName = "Global\\MirageTrayQuitEvent";

            return new EventWaitHandle(initialState, autoResetEvent, quitEventName);
        }

        public static void TryCultureOverride()
        {
            try
            {
                CultureOverride();
            }
            catch(Exception e)
            {
                // An unknown culture name, for example, ends up here, and the default culture
                // stays in effect.
                logger.WarnFormat("Problem when attempting CultureOverride {0}", e.Message);
                logger.Trace(e.ToString());
            }
        }

        public static void CultureOverride()
        {
            // Example: "fr-FR" sets this thread's UI culture and passes it on to Real; a missing
            // or empty value leaves the defaults.
            string cultureOverrideName = ConfigurationManager.AppSettings["UICultureOverride"];

            if(string.IsNullOrEmpty(cultureOverrideName))
            {
                return;
            }

            Thread.CurrentThread.CurrentUICulture = new CultureInfo(cultureOverrideName);
            Real.OverrideUICulture(Thread.CurrentThread.CurrentUICulture);
        }

        public static void PublishNotifier(INotifyGuiFactory guiFactory)
        {
            logger.Info("Building Real.");

            // Create the empty Real object.
            new Real(guiFactory);

            logger.Info("Publishing notifier.");

            // At this point we will populate the Real object.
            Desktop.T.Self.PublishNotifier();

            logger.Info("Notifier published.");
        }


        public static void StartSingleFileRestore(string path, ArchiveItem item)
        {
            // The two restore entry points differ only in passing true or false as the second
            // argument; neither keeps the created object.
            new SingleFileRestoreLogic(path, true, null, item);
        }

        public static void StartSingleDirectoryRestore(string path, ArchiveItem item)
        {
            new SingleFileRestoreLogic(path, false, null, item);
        }

        private static bool GuiAlreadyRunning()
        {
            bool didntExist;
            // Ownership is requested but granted only when this call creates the mutex, so an
            // existing mutex means another GUI holds it. Keeping it in a static field keeps the
            // handle referenced for the life of the process.
            guiMutex = new Mutex(true, "Global\\MirageNotificationMutex", out didntExist);
            return !didntExist;
        }

        private static void WaitForGuiToBeFree()
        {
            logger.Info("Waiting for gui to be free.");

            bool notUsed;
            guiMutex = new Mutex(true, "Global\\MirageNotificationMutex", out notUsed);

            try
            {
                // If the mutex already existed, this blocks until its holder releases it or exits.
                // An abandoned mutex raises AbandonedMutexException, which is logged, and this
                // thread then owns the mutex anyway. If the mutex did not exist, this thread
                // already owns it and returns at once.
                guiMutex.WaitOne();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Exception {0} caught while waiting on gui mutex.", e.Message);
            }

            logger.Info("Gui is free.");
        }

        private static System.Threading.Timer ScheduleTaskbarRefresh()
        {
            // Example: 30 seconds gives 30000 ms. A missing key makes GetConfigInt throw, which
            // ends startup in Main's catch. Values above 2147483 seconds do not fit an int after
            // the multiplication.
            int refreshInMs = TaskbarRefreshInSeconds() * 1000;

            return Desktop.T.Self.SetTimer(refreshInMs, RefreshTaskbar);
        }

        private static void RefreshTaskbar()
        {
            logger.Info("Refreshing the taskbar.");

            // Registering the shared "TaskbarCreated" name returns the same message id Explorer
            // broadcasts after recreating the taskbar; zero means the call failed.
            var taskbarRefreshMessageId = NotifyWin32.win32Api.RegisterWindowMessage("TaskbarCreated");
            if(taskbarRefreshMessageId == 0)
            {
                logger.ErrorFormat("RegisterWindowMessage failed: Last error: {0}", Marshal.GetLastWin32Error());
                return;
            }

            var recepientForTaskbarCreatedMessage = new IntPtr(0xffff); // HWND_BROADCAST
            var noArgs = new IntPtr(0);

            // Broadcasting the message makes windows that handle it, such as a WinForms
            // NotifyIcon, re-add their tray icons. SendMessage waits until the receiving windows
            // have processed it.
            var sendMessageRes = NotifyWin32.win32Api.SendMessage(
                recepientForTaskbarCreatedMessage, taskbarRefreshMessageId, noArgs, noArgs);
            logger.DebugFormat("SendMessage returned {0}, Last error: {1}", sendMessageRes, Marshal.GetLastWin32Error());
        }

        private static int TaskbarRefreshInSeconds()
        {
            return Desktop.T.Self.GetConfiguration().GetConfigInt("taskbarRefreshInSeconds");
        }
        /* End of Main sub-methods */
    }
}
