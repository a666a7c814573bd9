/*
 * Runs a Windows service whose work lives in a DesktopServiceThread, which is created on start and
 * then told to stop, shut down or react to session changes. The constructor sets up log4net
 * logging. On OS major versions other than 5, it then uses reflection on ServiceBase to accept
 * preshutdown notifications. A preshutdown arrives as a custom command: it shuts the thread down,
 * sets a flag so a later OnShutdown skips its own shutdown, and calls ServiceBase's non-public
 * shutdown routine.
 */
#region

using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using log4net.Config;
using Ralsalia.Common.Logger;
using Logger = Ralsalia.Common.Logger.ILogger;

#endregion

namespace Ralsalia.Desktop.Service {
    public class ServiceMain : ServiceBase {
        private const int Minute = 60000;

        //
        // The preshutdown service notification
        // is not supported on XP OS
        //
        private const int WinXpMajor = 5;
        private const int SERVICE_ACCEPT_PRESHUTDOWN = 0x100;
        private const int SERVICE_CONTROL_PRESHUTDOWN = 0xf;

        private DesktopServiceThread desktopServiceThread;
        private Logger logger;
        private bool isPreshutdown;

	    /// <summary>
	    /// The logger must be set up before preshutdown is enabled, because a failure there is
	    /// reported through it.
	    /// </summary>
	    public ServiceMain()	{
            CanStop = true;
            CanShutdown = true;
	        ServiceName = "Ralsalia Desktop Service";
	        AutoLog = false;

	        CanHandleSessionChangeEvent = true;
	        CanHandlePowerEvent = true;

            InitializeLogger();
            SafeEnablePreshutdownEvent();
		}

        private void InitializeLogger() {
            string log4netConfigPath = LogAdapter.GetLog4NetConfigFilePath();
            // ConfigureAndWatch reloads the log4net settings whenever the config file changes.
            XmlConfigurator.ConfigureAndWatch(new FileInfo(log4netConfigPath));
            logger = LogFactory.GetLogger(typeof (ServiceMain));
        }

        /// <summary>
        /// Wraps EnablePreshutdownEvent so that a missing field or any other failure only logs a
        /// warning and construction of the service still completes.
        /// </summary>
        public void SafeEnablePreshutdownEvent() {
            try {
                EnablePreshutdownEvent();
            } catch (Exception e) {
                logger.WarnFormat("SafeEnablePreshutdownEvent Unable to configure preshutdown event: {0}", e.Message);
            }
        }

        public void EnablePreshutdownEvent() {
            //
            // Non-win xp platforms support the preshutdown notification
            //
            if (Environment.OSVersion.Version.Major == WinXpMajor) return;

	        // Shutdown acceptance is dropped so that shutdown is handled through the preshutdown
	        // path instead.
	        CanShutdown = false;

            var f = typeof (ServiceBase).GetField("acceptedCommands", BindingFlags.Instance | BindingFlags.NonPublic);
            if (f == null) throw new ApplicationException("acceptedCommands field not found");

            // The existing accepted-command bit mask is kept and the preshutdown bit is ORed in;
            // for example, a mask of 0x5 becomes 0x105.
            int value = (int) f.GetValue(this);
            f.SetValue(this, value | SERVICE_ACCEPT_PRESHUTDOWN);
        }

        /*
             * --------------------------------------------
             * ServiceBase
             * --------------------------------------------
             */

        protected override void OnStart(string[] args) {
            desktopServiceThread = new DesktopServiceThread(ServiceHandle);
            desktopServiceThread.SafeStart();
        }

        protected override void OnStop() {
            //
            // Request additional stop time for synchronization job in-progress
            //
            RequestAdditionalTime(1000*60*3);

            StopDesktopService();
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus) {
            logger.DebugFormat("OnPowerEvent: {0}", powerStatus);
            // Returning true accepts every power event, which is only logged here.
            return true;
        }

        protected override void OnShutdown() {
            LogBook.LogMajorInfo("Shutting down due to service shutdown notification");
            // If the preshutdown path already shut the thread down, this later notification must
            // not shut it down a second time.
            if (isPreshutdown) return;

            ShutdownDesktopService(ShutdownType.NormalShutdown);
        }

        private void OnPreshutdown() {
            logger.Info("Shutting down due to service preshutdown notification");

            // The flag is set before the thread is shut down so that OnShutdown skips its own
            // shutdown.
            isPreshutdown = true;
            ShutdownDesktopService(ShutdownType.PreShutdown);
            // After the thread is down, ServiceBase's non-public shutdown routine runs via
            // reflection; if it cannot be found, an ApplicationException propagates.
            CallServiceBaseShutdownLogic();
        }

        private void CallServiceBaseShutdownLogic() {
            var deferredShutdownMethod = typeof (ServiceBase).GetMethod("DeferredShutdown",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (deferredShutdownMethod == null) throw new ApplicationException("DeferredShutdown method not found");

            // The method takes no parameters, so null is passed as the argument array.
            deferredShutdownMethod.Invoke(this, null);
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription) {
            desktopServiceThread.OnSessionChange(changeDescription);  
        }

        protected override void OnCustomCommand(int command) {
            // Preshutdown arrives as control code 0xf through the custom-command path; returning
            // here keeps it from base handling, while every other code goes to ServiceBase.
            if (command == SERVICE_CONTROL_PRESHUTDOWN) {
                OnPreshutdown();
                return;
            }

            base.OnCustomCommand(command);
        }

        /*
         * --------------------------------------------
         * Service Methods
         * --------------------------------------------
         */

        private void StopDesktopService() {
            desktopServiceThread.Stop();
        }

        private void ShutdownDesktopService(ShutdownType shutdownType) {
            // ShutdownType tells the thread whether the request came from preshutdown or from a
            // normal shutdown.
            desktopServiceThread.Shutdown(shutdownType);
        }
    }
}
