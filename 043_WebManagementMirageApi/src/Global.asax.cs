/*
 * ASP.NET application hooks for the service. Startup wires up the logger, the API and user
 * environments, and the user data cache. Session end closes the matching API session, and
 * unhandled errors are logged.
 */
using System;
using System.Web;
using System.Web.Security;

using Ralsalia.Common.Logger;

using Web.Common.Auth;

using Web.Management.MirageApi.Core;

namespace Web.Management.MirageApi
{
    public class ApiApplication : System.Web.HttpApplication
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ApiApplication));

        protected void Application_Start(object sender, EventArgs e)
        {
            // Runs first so the logger is ready before the debug line below.
            LogFactory.Init();
            logger.Debug("Application start");

            var apiEnvironment = new RealApiEnvironment();
            var userEnvironment = new RealUserEnvironment(apiEnvironment);
            ApiLogic.ApiEnvironment = apiEnvironment;
            // The user environment wraps the same API environment instance that ApiLogic receives.
            ApiLogic.UserEnvironment = userEnvironment;
            UserDataCache.Init(System.Web.Security.FormsAuthentication.Timeout);
        }

        protected void Application_End(object sender, EventArgs e)
        {
            logger.Debug("Application End");
        }

        protected void Session_End(object sender, EventArgs e)
        {
            logger.Debug("Session end");
            // Passes the ending ASP.NET session's ID so ApiLogic can close the API session tied to
            // it.
            ApiLogic.CloseSession(Session.SessionID);
        }

        protected void Application_Error(object sender, EventArgs e)
        {
            // Code that runs when an unhandled error occurs
            Exception exc = Server.GetLastError();
            logger.Error("Application_Error", exc);
        }
    }
}
