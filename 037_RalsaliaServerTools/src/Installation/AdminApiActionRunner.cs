/*
 * Base class for installation tools that act on a remote host through the admin API. The
 * constructor hands the host to RvmApiActionRunner. InitAdminApiConnector creates the connector
 * for remoteHost and AdminApiConnectorShutdown shuts it down, so Init must come before any use of
 * adminApiConnector. RunAdminApiAction simply delegates to RunAction.
 */
using Ralsalia.Server.Admin;

namespace Ralsalia.Server.Tools.Installation
{
    internal class AdminApiActionRunner : RvmApiActionRunner
    {
        //######################################################################
        #region Constants

        protected const int ExitCodeSuccess = 0;
        /// <summary>
        /// Exit code constants for derived tools to return from their entry points.
        /// </summary>
        protected const int ExitCodeFailure = 1;
        protected const int ExitCodeUsage = 2;

        #endregion

        //######################################################################
        #region Protected

        protected Ralsalia.Server.Admin.AdminApiConnector adminApiConnector;

        protected AdminApiActionRunner( string remoteHost )
            : base( remoteHost )
        {
        }

        protected bool RunAdminApiAction( System.Action action, string stepName )
        {
            return RunAction( action, stepName );
        }

        protected void InitAdminApiConnector()
        {
            adminApiConnector = new Ralsalia.Server.Admin.AdminApiConnector( remoteHost );
        }

        protected void AdminApiConnectorShutdown()
        {
            // adminApiConnector stays null until InitAdminApiConnector has run, so calling this
            // earlier throws NullReferenceException.
            adminApiConnector.Shutdown();
        }

        #endregion
    }
}
