/*
 * Runs the desktop service's lifecycle for the service host. Startup reports start-pending,
 * constructs Real, spawns the worker through DesktopThreadBegetter and then reports started. Stop
 * and Shutdown each enqueue a request on the worker and block on Join until it ends. Session
 * logons are forwarded to the worker once it exists.
 */
using System;
using System.ServiceProcess;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class DesktopServiceThread
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(DesktopServiceThread));

        /// <summary>
        /// Volatile because OnSessionChange can read it on a different thread from the one that
        /// assigns it during startup. It stays null until CreateDesktopServiceThread runs.
        /// </summary>
        private volatile IDesktopService desktopService;
        private readonly DesktopThreadBegetter threadBegetter = new DesktopThreadBegetter();
        private readonly IntPtr serviceHandle;

        public DesktopServiceThread(IntPtr serviceHandle)
        {
            this.serviceHandle = serviceHandle;
        }

        /// <summary>
        /// When a logger is present, any exception from startup is logged and its message is passed
        /// to T.Self.MalfunctionExit instead of propagating to the caller.
        /// </summary>
        public void SafeStart()
        {
            try
            {
                UnsafeStart();
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.Error("Caught exception on start", e);
                    T.Self.MalfunctionExit(String.Format("Exception on service start: {0}", e.Message));
                }
            }
        }

        public void UnsafeStart() {
            // The order matters: the service is reported as started only after Real exists and the
            // worker thread has been created.
            WindowsServiceUtils.MarkServiceAsStartPending(serviceHandle);
            InitializeRealWorld();
            CreateDesktopServiceThread();
            WindowsServiceUtils.MarkServiceAsStarted(serviceHandle);
        }

        private void CreateDesktopServiceThread()
        {
            desktopService = threadBegetter.CreateThread();
        }

        public void Stop()
        {
            logger.Info("DesktopServiceThread.Stop: Stopping Service");
            // Needs a prior successful start, since desktopService is dereferenced without a null
            // check.
            desktopService.EnqueueStop();
            threadBegetter.Join();
            logger.Info("DesktopServiceThread.Stop: Joined thread");
            LogBook.LogMajorInfo("Shutting down due to service stop notification");
        }

        public void Shutdown(ShutdownType shutdownType)
        {
            logger.Info("DesktopServiceThread.Shutdown: Stopping Service");
            // Unlike Stop, this reports stop-pending before asking the worker to finish.
            WindowsServiceUtils.MarkServiceAsStopPending(serviceHandle);
            desktopService.EnqueueShutdown(shutdownType);
            threadBegetter.Join();
            logger.Info("DesktopServiceThread.Shutdown: Joined thread");
        }

        protected void InitializeRealWorld()
        {
            // The instance is not kept; only its construction is needed here.
            new Real();
        }

        public void OnSessionChange(SessionChangeDescription changeDescription)
        {
            logger.InfoFormat("Session change detected: {0}", changeDescription.Reason);

            // Only logon changes reach the worker; every other reason is logged above and then
            // dropped.
            if (changeDescription.Reason != SessionChangeReason.SessionLogon)
            {
                return;
            }

            if (desktopService != null)
            {
                desktopService.OnLogin();
            }
        }
    }
}
