/*
 * Runs calls against one management server through the snapin's loader and gives each call an
 * error handler tied to that server's address. Every overload forwards its delegates plus
 * serverIp. Two overloads use DefaultHandleException directly. The two that take a caller's
 * handler wrap it, so anything that handler throws, a rethrow included, goes to
 * DefaultHandleException. The default handler updates this server's status, logs, and may show an
 * error dialog built from the install directory.
 */
using System;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Security;
using Management.ClientCommon;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class ServerConnectionAdapter
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ServerConnectionAdapter));
        /// <summary>
        /// Computed once, when the type is first used, and shared by every instance.
        /// </summary>
        private static readonly string installationDir = GetdllDir();

        private readonly IManagementSnapin snapin;
        private readonly string serverIp;

        public ServerConnectionAdapter(IManagementSnapin snapin, string serverIp)
        {
            this.snapin = snapin;
            this.serverIp = serverIp;
        }

        public void ASyncInvoke(Action backgroundMethod, Action foregroundMethod, Action finallyAction)
        {
            snapin.Loader.ASyncInvoke(serverIp, backgroundMethod, foregroundMethod, DefaultHandleException, finallyAction);
        }

        public void ASyncInvoke(Action backgroundMethod, Action foregroundMethod, Action<Exception> handleException,
                                Action finallyAction)
        {
            // A throwing handler does not escape; its exception gets the same default handling as
            // one that no caller handles.
            snapin.Loader.ASyncInvoke(serverIp, backgroundMethod, foregroundMethod, (e) =>
            {
                try
                {
                    handleException.Invoke(e);
                }
                catch (Exception ex)
                {
                    DefaultHandleException(ex);
                }
            }, finallyAction);
        }

        public void ASyncInvoke<T>(Func<T> backgroundMethod, Action<T> foregroundMethod, Action<Exception> handleException,
                                   Action finallyAction)
        {
            snapin.Loader.ASyncInvoke(serverIp, backgroundMethod, foregroundMethod, (e) =>
            {
                try
                {
                    handleException.Invoke(e);
                }
                catch (Exception ex)
                {
                    DefaultHandleException(ex);
                }
            }, finallyAction);
        }

        public void ASyncInvoke<T>(Func<T> backgroundMethod, Action<T> foregroundMethod, Action finallyAction)
        {
            snapin.Loader.ASyncInvoke(serverIp, backgroundMethod, foregroundMethod, DefaultHandleException, finallyAction);
        }

        private void DefaultHandleException(Exception e)
        {
            // When the fault dialog helper reports that it displayed the exception, handling stops
            // there, with no logging and no status change.
            if (FauleExceptionDialogHelper.DisplayFaultException(e, snapin))
            {
                return;
            }

            // Access denied marks the server with an authorization error. Other exceptions mark it
            // with a communication error only when IsCommunicationError says so, and otherwise
            // leave its status alone.
            if (e is SecurityAccessDeniedException)
            {
                logger.Error("Authorization Error", e);
                snapin.SetServerConnectionStatus(serverIp, ServerStatus.AuthorizationError);
            }
            else
            {
                logger.Error("Server or Snapin Error", e);
                if (ManagementCommunicationErrors.IsCommunicationError(e))
                {
                    snapin.SetServerConnectionStatus(serverIp, ServerStatus.CommunicationError);
                }
            }

            // Anything IsCommunicationError rejects, an access-denied exception included if
            // rejected, also gets a dialog whose text is built from installationDir; communication
            // errors only change the status.
            if (!ManagementCommunicationErrors.IsCommunicationError(e))
            {
                logger.Error("DefaultHandleException Error", e);
                snapin.ShowErrorDialog(ManagementStrings.ConsoleErrorOccurredSeeLogForDetails(installationDir),
                                       ManagementStrings.ApplicationError());
            }
        }

        private static string GetdllDir()
        {
            var dir = Assembly.GetAssembly(typeof(ServerConnectionAdapter));
            string location = dir.Location;
            if (location != null)
            {
                // Cuts the file name off the path, for example "C:\App\x.dll" becomes "C:\App".
                return System.IO.Path.GetDirectoryName(location);
            }
            // Used when the assembly reports no location, so the dialog still has text to show.
            return "<Installation directory>";
        }
    }
}
