/*
 * Configures and hooks the ASP.NET application. Start-up installs the web environment provider,
 * forms authentication, areas, routes and a controller factory, in that order. Each request gets
 * the user's culture on its thread and is redirected to HTTPS when it arrives over plain HTTP, and
 * each response gets a header forbidding framing. Unhandled errors are logged, cleared and
 * answered with the shared error view.
 */
namespace Ralsalia.Web.CvdExplorer {
    using System;
    using System.Collections.Generic;
    using System.Web.Mvc;
    using System.Web.Routing;

    using Controllers;

    using Microsoft.Web.Mvc;

    using Ralsalia.Common.Logger;

    using Resources;

    using System.Web;
    using System.Web.Configuration;
    using System.Web.Security;

    // Note: For instructions on enabling IIS6 or IIS7 classic mode, 
    // visit http://go.microsoft.com/?LinkId=9394801

    public class MvcApplication : System.Web.HttpApplication {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MvcApplication));

        /// <summary>
        /// Routes are tried in the order added and the first match wins, so the fixed and
        /// constrained routes come before the final catch-all, which sends any URL not matched
        /// earlier to PageNotFound. For example a GET to Login fails the POST-only constraint of
        /// LoginUser and ends at that catch-all.
        /// </summary>
        public static void RegisterRoutes(RouteCollection routes) {
            routes.IgnoreRoute("{resource}.axd/{pathInfo}");

            routes.MapRoute("LoginUser", "Login", new { controller = "Login", action = "Login" }, new { httpMethod = new HttpMethodConstraint("POST") });
            routes.MapRoute("Logout", "Logout", new { controller = "Login", action = "Logout" });

            // The empty URL lists the CVDs; a filterType route value must be empty or digits only.
            routes.MapRoute("CvdList", string.Empty, new { controller = "Navigation", action = "ListCvds" }, new { filterType = @"\d*" });
            routes.MapRoute("CvdArchives", "Archives/{longCvdId}", new { controller = "Navigation", action = "ListCvdArchives" });
            
            // List/42 lands here with no path; a non-empty path, as in List/42/docs/a.txt, goes to
            // ListDirectoryContents below, whose path constraint requires at least one character.
            routes.MapRoute("ListRootDirectoryContents", "List/{longCvdId}", new { controller = "Navigation", action = "List" }, new { path = string.Empty, longCvdId = @"\d+" });
            // archiveVersion must be two dot-separated digit runs, so 3.1 matches and 3 or 3.1.2
            // do not.
            routes.MapRoute("ListArchiveRootDirectoryContents", "ArchiveList/{longCvdId}/{archiveVersion}", new { controller = "Navigation", action = "ArchiveList" }, new { archiveVersion = @"\d+\.\d+", path = string.Empty, longCvdId = @"\d+" });
            
            routes.MapRoute("ListDirectoryContents", "List/{longCvdId}/{*path}", new { controller = "Navigation", action = "List" }, new { path = ".+", longCvdId = @"\d+" });
            routes.MapRoute("ListArchiveDirectoryContents", "ArchiveList/{longCvdId}/{archiveVersion}/{*path}", new { controller = "Navigation", action = "ArchiveList" }, new { archiveVersion = @"\d+\.\d+", path = ".+", longCvdId = @"\d+" });
            
            routes.MapRoute("DownloadFile", "Download/{longCvdId}/{*path}", new { controller = "Navigation", action = "Download" }, new { path = ".+", longCvdId = @"\d+" });
            routes.MapRoute("BatchDownload", "BatchDownload/{longCvdId}", new { controller = "Navigation", action = "BatchDownload" }, new { longCvdId = @"\d+" });
            routes.MapRoute("CheckEFS", "CheckEFS/{longCvdId}", new { controller = "Navigation", action = "CheckEFS" }, new { longCvdId = @"\d+" });

            routes.MapRoute("DownloadArchiveFile", "ArchiveDownload/{longCvdId}/{archiveVersion}/{*path}", new { controller = "Navigation", action = "ArchiveDownload" }, new { archiveVersion = @"\d+\.\d+", path = ".+", longCvdId = @"\d+" });
            routes.MapRoute("BatchDownloadArchiveFile", "ArchiveBatchDownload/{longCvdId}/{archiveVersion}", new { controller = "Navigation", action = "ArchiveBatchDownload" }, new { archiveVersion = @"\d+\.\d+", longCvdId = @"\d+" });
            routes.MapRoute("CheckArchiveEFS", "CheckArchiveEFS/{longCvdId}/{archiveVersion}", new { controller = "Navigation", action = "ArchiveCheckEFS" }, new { archiveVersion = @"\d+\.\d+", longCvdId = @"\d+" });

            routes.MapRoute("GeneralError", "Error", new { controller = "Navigation", action = "Error" });
            routes.MapRoute("ErrorPageNotFound", "Error/PageNotFound", new { controller = "Navigation", action = "PageNotFound" });
            
            //default route
            routes.MapRoute("Default", "{*junk}", new { controller = "Navigation", action = "PageNotFound" });
        }

        protected void Application_Start() {
            LogFactory.Init();          
            
            WebEnvironment.SetProvider(new RealWebEnvironmentProvider());

            FormsAuthentication.Initialize();
            AreaRegistration.RegisterAllAreas();
            RegisterRoutes(RouteTable.Routes);
            ControllerBuilder.Current.SetControllerFactory(new MvcDynamicSessionControllerFactory());


            logger.InfoFormat("WebApp initialization completed");
        }

        protected void Session_OnStart(Object sender, EventArgs e) {
            logger.TraceFormat("Session Start: {0}, {1}", sender, e);
        }

        /// <summary>
        /// Sets both CurrentCulture and CurrentUICulture, so formatting and resource lookup for the
        /// rest of the request follow the user's culture.
        /// </summary>
        protected void Application_BeginRequest(Object sender, EventArgs e) {
            System.Globalization.CultureInfo currentCulture = Controllers.ResourceUtils.GetUserCulture();
            System.Threading.Thread.CurrentThread.CurrentCulture = currentCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = currentCulture;

            string httpsPort;
            Uri url = Request.Url;

            switch (url.Scheme)
            {
                case "http":
                    httpsPort = WebConfigurationManager.AppSettings["HttpsPort"];
                    string redirectUrl = string.Format("https://{0}{1}{2}", url.Host, string.IsNullOrEmpty(httpsPort) ? string.Empty : ":" + httpsPort.Trim(), url.PathAndQuery);
                    Response.Redirect(redirectUrl);
                    break;
            }
        }

        private void Application_PreSendRequestHeaders(Object sender, EventArgs e)
        {
            // Runs just before headers go out on each response, telling browsers not to show the
            // page inside any frame.
            Response.AddHeader("x-frame-options", "DENY");
        }

        protected void Session_OnEnd(Object sender, EventArgs e) {
            logger.TraceFormat("Session End: {0}, {1}", sender, e);
        }

        protected void Application_Error(Object sender, EventArgs e)
        {
            logger.Warn("Unhandled ASP.NET error", Server.GetLastError());
            // Clearing the error stops ASP.NET from producing its own error page before the
            // transfer to the shared Error view, ~/Views/Shared/Error.aspx.
            Server.ClearError();
            Server.Transfer(MVC.Shared.Views.Error);
        }
    }
}
