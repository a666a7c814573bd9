/*
 * Builds the MVC page routes and the prefixed API routes in one collection, tried in the order
 * they were added. Fixed paths for error, login and logout come first, followed by four
 * three-segment page routes that differ only in the Prefix each one admits, then an unprefixed
 * fallback. The API routes need the literal apis segment and at least three segments, so the
 * shorter page templates do not take them.
 */
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;

namespace Web.Management
{
    /// <summary>
    /// Route Configuration
    /// </summary>
    public class RouteConfig
    {
        /// <summary>
        /// Register Routes
        /// </summary>
        /// <param name="routes"></param>
        public static void RegisterRoutes(RouteCollection routes)
        {
            // Requests for .axd handler resources bypass MVC routing.
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            routes.MapRoute(
               name: "Error",
               url: "Error/{action}",
               defaults: new { controller = "Error", action = "Index", isDefault = true }
              );

            routes.MapRoute(
                name: "Login",
                url: "Login/{action}",
                defaults: new { controller = "Login", action = "Login", isDefault = true }
                );

            // returnUrl is optional, so a bare Logout path still matches this route.
            routes.MapRoute(
                name: "Logout",
                url: "Logout/{returnUrl}",
                defaults: new { controller = "Login", action = "Logout", returnUrl = UrlParameter.Optional, isDefault = true }
                );

            // A constraint string is matched against the whole value, ignoring case, so only Rvm
            // in any casing passes. For example, Rvm/Reports gives controller Reports and action
            // Index.
            routes.MapRoute(
                name: "Rvm Home", 
                url: "{Prefix}/{controller}/{action}",
                defaults: new {controller = "Home", action = "Index", isDefault = true },
                constraints: new { Prefix = "Rvm" }
                );
            
            routes.MapRoute(
                name: "Trustpoint Home", 
                url: "{Prefix}/{controller}/{action}",
                defaults: new {controller = "Home", action = "Index", isDefault = true },
                constraints: new { Prefix = "Trustpoint" });

            routes.MapRoute(
                name: "Selfservice portal Home", 
                url: "{Prefix}/{controller}/{action}",
                defaults: new {controller = "Home", action = "Index", isDefault = true },
                constraints: new { Prefix = "Ssp" });

            routes.MapRoute(
                name: "Toolbox Home", 
                url: "{Prefix}/{controller}/{action}",
                defaults: new {controller = "Home", action = "Index", isDefault = true },
                constraints: new { Prefix = "MirageToolbox" });
            
            // An empty path resolves to Home/Index through this route.
            routes.MapRoute(
                name: "Home", // No Prefix - take Rvm as default
                url: "{controller}/{action}",
                defaults: new { controller = "Home", action = "Index", isDefault = true }
                );

        	// Api Configuration
			routes.MapHttpRoute(
				name: "Rvm API",
				routeTemplate: "{Prefix}/apis/{controller}/{action}",
				defaults: new object(),
				constraints: new { Prefix = "Rvm" }
			);

			// These prefixed API routes have no defaults, so every segment up to the action is
			// required.
			routes.MapHttpRoute(
				name: "Selfservice API",
				routeTemplate: "{Prefix}/apis/{controller}/{action}",
				defaults: new object(),
				constraints: new { Prefix = "Ssp" }
			);

			routes.MapHttpRoute(
				name: "Trustpoint API",
				routeTemplate: "{Prefix}/apis/{controller}/{action}",
				defaults: new object(),
				constraints: new { Prefix = "Trustpoint" }
				);

			routes.MapHttpRoute(
				name: "Mirage Toolbox API",
				routeTemplate: "{Prefix}/apis/{controller}/{action}",
				defaults: new object(),
				constraints: new { Prefix = "MirageToolbox" }
				);

			// The only unprefixed API route. The trailing id may be left off.
			routes.MapHttpRoute(
				name: "Default API",
				routeTemplate: "apis/{controller}/{action}/{id}",
				defaults: new { id = RouteParameter.Optional }
			);

			// Only the Rvm prefix accepts an id segment. A four-segment Rvm/apis/C/A path is
			// caught first by the earlier Rvm API route.
			routes.MapHttpRoute(
				name: "Prefix Rvm API",
				routeTemplate: "{Prefix}/apis/{controller}/{action}/{id}",
				defaults: new { id = RouteParameter.Optional },
				constraints: new { Prefix = "Rvm" }
			);
        }
    }
}
