using System;
using System.Diagnostics;
using System.ServiceModel;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Logs, notifies and, unless asked only to report, shuts the service down and ends the process
    /// with exit code 1.
    /// </summary>
    public class MalfunctionHandler
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MalfunctionHandler));

        public static void SetMalfunctionState(string reason, bool reportOnly = false)
        {
            // While Windows is shutting down, nothing is logged as an error and no one is
            // notified. The process is still ended below unless reportOnly is set.
            if (IsShuttingDown())
                logger.DebugFormat("Malfunction during shutdown, not notifying anyone - reason: {0}", reason);
            else
                HandleNonShutdownMalfunction(reason, false);

            if (!reportOnly)
                ShutDownAndExit();
        }

        /// <summary>
        /// Logs and notifies appropriate entities about a non-shutdown malfunction.
        /// </summary>
        /// <param name="reason">Reason for the malfunction.</param>
        /// <param name="reportOnly">If true, only logs the malfunction.</param>
        private static void HandleNonShutdownMalfunction(string reason, bool reportOnly = false)
        {
            // Logging comes first, so the reason is recorded even if the dump, cleanup or
            // notification steps below throw.
            LogDesktopAndMajor("Exiting process (malfunction) - reason: {0}", reason);
            if (!reportOnly)
            {
                T.Self.TakeMiniDump();
                T.Self.GetPersistentVssSolidifier().CleanAllPersistentIngredients();
                MalfunctionNotification(reason);
            }
        }
        /// <summary>
        /// Log desktop, then major log.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="reason">The reason.</param>
        private static void LogDesktopAndMajor(string format, string reason)
        {
            logger.ErrorFormat(format, reason);
            LogBook.LogOnlyMajorError(format, reason);
        }

        /// <summary>
        /// Shuts down the desktop service and exits.
        /// </summary>
        private static void ShutDownAndExit()
        {
            // The service is shut down before the process exits, because the exit ends everything
            // after it. Both steps swallow their own exceptions, so the exit is still tried if the
            // shutdown fails.
            SafeShutDownDesktopService();
            SafeEnvironmentExit();
        }

        /// <summary>
        /// Determines whether the system is currently shutting down.
        /// </summary>
        /// <returns>'True' if the system * is * shutting down.</returns>
        private static bool IsShuttingDown()
        {
            // A non-zero SM_SHUTTINGDOWN metric means the session is ending.
            return T.Self.GetWin32Api().GetSystemMetrics(SystemMetric.SM_SHUTTINGDOWN) != 0;
        }

        private static void MalfunctionNotification(string reason)
        {
            SafeUpdateStatus();
            SafeLogEvent(reason);
        }

        #region Safe Invokation Methods
        /// <summary>
        /// Updates the agent and marquee according to malfunction, without going through the desktop service.
        /// Safe invokation means that we don't care if the underlying function fails or throws.
        /// </summary>
        private static void SafeUpdateStatus()
        {
            try
            {
                // A typed null is used so that Update receives no progress token.
                IProgressToken dummyToken = null;
                AgentUpdateMalfunction();
                T.Self.GetMarquee().Update(
                    DesktopState.Malfunction, 
                    dummyToken);
            }
            catch (Exception exception)
            {
                logger.ErrorFormat("SafeUpdateStatus caught exception: {0}", exception);
            }
        }

        /// <summary>
        /// Updates the agent with malfunction status.
        /// </summary>
        private static void AgentUpdateMalfunction()
        {
            DesktopServiceStatus desktopServiceStatus = new DesktopServiceStatus();
            desktopServiceStatus.state = DesktopState.Malfunction;
            desktopServiceStatus.progress = new DesktopTransferProgress();
            desktopServiceStatus.progress.currentBytes = 0;
            desktopServiceStatus.progress.totalBytes = 0;
            desktopServiceStatus.progress.currentFiles = 0;
            desktopServiceStatus.progress.totalFiles = 0;
            desktopServiceStatus.progress.progress = 0;
            desktopServiceStatus.verifyingDownload = false;

            // The agent may be null here, for example early in startup or late in shutdown. In
            // that case only a warning is logged.
            IAgent agent = T.Self.UnsafeGetAgent();
            if (agent == null)
            {
                logger.WarnFormat("Agent is null, can't update status to malfunction");
                return;
            }

            logger.DebugFormat("Updating agent with malfunction status");
            agent.UpdateStatus(desktopServiceStatus);
        }

        /// <summary>
        /// Exits the process, but safely.
        /// </summary>
        private static void SafeEnvironmentExit()
        {
            try
            {
                T.Self.EnvironmentExit(1);
            }
            catch (Exception exception)
            {
                logger.ErrorFormat("SafeEnvironmentExit caught exception: {0}", exception);
            }
        }

        /// <summary>
        /// Performs an unclean shut down of the desktop service, safely.
        /// </summary>
        private static void SafeShutDownDesktopService()
        {
            try
            {
                IDesktopService desktopService = T.Self.GetDesktopService();
                if (desktopService != null)
                    desktopService.UncleanShutDown();
            }
            catch (QuitEventException)
            {
                logger.Debug("SafeShutDownDesktopService caught quit event exception.");
            }
            catch (Exception exception)
            {
                logger.DebugFormat("SafeShutDownDesktopService caught exception: {0}", exception.Message);
            }
        }
        private static void SafeLogEvent(string reason)
        {
            // Alert the admin of the problem
            try
            {
                T.Self.GetEventLogger().Log(
                    EventLogEntryType.Error,
                    EventCodes.MajorCode.DESKTOP_SERVICE_GENERAL_ERROR,
                    EventCodes.MinorCode.NONE,
                    reason);
            }
            catch (Exception exception)
            {
                logger.ErrorFormat("SafeLogEvent caught exception: {0}", exception);
            }
        }
        #endregion Safe Invokation Methods
    }
}
