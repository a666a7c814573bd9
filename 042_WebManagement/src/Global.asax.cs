using System;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Optimization;
using System.Web.Routing;
using System.Web.Security;
using Ralsalia.Common.Logger;
using Web.Common.Auth;
using Web.Common.WebEnv;
using Web.Management.App_Start;
using Web.Management.Core.Filters;
using Web.Management.Core.Serializer;

namespace Web.Management
{
    /// <summary>
    /// The management web app's start (Global.asax): logging, the user cache, the Web API and MVC
    /// configuration, routes and filters, and the JSON converters of the API.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MvcApplication));

        protected void Application_Start(object sender, EventArgs e)
        {
            LogFactory.Init();
            logger.Debug("Application start");

            // The user cache must exist before the web environment is first used; its entries
            // live as long as a forms authentication ticket.
            UserDataCache.Init(FormsAuthentication.Timeout);
            UserEnvironemntAttribute.EnvironmentType = EnvironmentTypes.Real;

            AreaRegistration.RegisterAllAreas();
            WebApiConfig.Register(GlobalConfiguration.Configuration);
            GlobalConfiguration.Configuration.Formatters.JsonFormatter.SerializerSettings = SerializationSettings.DefaultSettings;
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
            RouteConfig.RegisterRoutes(RouteTable.Routes);
            BundleConfig.RegisterBundles(BundleTable.Bundles);
            AuthConfig.RegisterAuth();
            GlobalConfiguration.Configuration.EnsureInitialized();
        }

        protected void Session_End(object sender, EventArgs e)
        {
            RealWebEnv.Instance.CloseSession(Session.SessionID);
        }

        protected void Application_Error(object sender, EventArgs e)
        {
            logger.Error("Application_Error", Server.GetLastError());
        }
    }
}
