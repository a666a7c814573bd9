/*
 * Sets up the desktop service and runs its loop on a separate thread. CreateThread runs its steps
 * in a fixed order. It hooks the app domain's unhandled-exception event, logs version, environment
 * and loaded assemblies, creates the service and keeps the instance, and then starts a thread
 * whose body runs the service's SafeLoop. Join blocks until that thread ends, so it needs
 * CreateThread to have run first.
 */
using System;
using System.Reflection;
using System.Security;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;
using Ralsalia.Desktop.Notification;
using System.Diagnostics;
using System.Security.Permissions;

namespace Ralsalia.Desktop.Service
{
    public class DesktopThreadBegetter
    {
        public IDesktopService CreateThread()
        {
            SetUnexpectedExceptionHandler();
            CreateDesktopService();
            SpawnThread();
            return desktopService;
        }

        public void Join()
        {
            thread.Join();
        }

        private void SpawnThread()
        {
            // The thread body calls into desktopService, which is why CreateThread creates the
            // service before it spawns the thread.
            thread = T.Self.CreateThread(DesktopServiceLoop, false);
            thread.Start();
        }

        private void CreateDesktopService()
        {
            PrintLogHeader();
            ListAssemblies();

            // The service is created through Real and then read back from T.Self, so this class
            // holds the same instance that T.Self hands out.
            Real.CreateDesktopService();
            desktopService = T.Self.GetDesktopService();
        }

        /// <summary>
        /// The Demand requires callers to hold ControlAppDomain permission before the handler is
        /// attached.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlAppDomain)]
        private void SetUnexpectedExceptionHandler()
        {
            var currentDomain = AppDomain.CurrentDomain;

            currentDomain.UnhandledException += UnexpectedExceptionHandler;
        }

        /// <summary>
        /// Handles any unhandled exception in the app domain: it logs the sender, the exception and
        /// whether the runtime is terminating, logs the stack trace, and then passes the same
        /// message to MalfunctionExit.
        /// </summary>
        private void UnexpectedExceptionHandler(object sender, UnhandledExceptionEventArgs eventArgs)
        {
            if (null == logger) return;

            var message = string.Format("Unexpected exception caught (sender {0}, exception object {1}, is terminating {2})", sender, eventArgs.ExceptionObject, eventArgs.IsTerminating);
            logger.Error(message);
            logger.DebugFormat("Stack Trace: {0}", new StackTrace((Exception)eventArgs.ExceptionObject));
            
            T.Self.MalfunctionExit(message);
        }

        private void DesktopServiceLoop()
        {
            desktopService.SafeLoop();
        }

        private void ListAssemblies()
        {
            logger.Debug("Listing loaded assemblies:");
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
            { 
                logger.Debug(assembly.FullName);
            }
        }

        /// <summary>
        /// Writes version, host, domain and OS to the logger named MajorLogger; a failure is only
        /// logged as a warning, so service creation goes on.
        /// </summary>
        private void PrintLogHeader()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                LogFactory.GetLogger("MajorLogger").DebugFormat("Version: {0} Hostname: {1} Domain: {2} OS: {3}",
                                                                version, Environment.MachineName,
                                                                 Environment.UserDomainName,
                                                                 Environment.OSVersion);
            }
            catch (Exception e)
            {
                logger.WarnFormat("PrintLogHeader failed: {0}", e.Message);
            }
        }

        private Common.IThread thread;
        private IDesktopService desktopService;
        private static ILogger logger = LogFactory.GetLogger(typeof(DesktopThreadBegetter));
    }
}
