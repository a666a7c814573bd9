using System.Web.Http;

namespace Web.Management.App_Start
{
    /// <summary>
    /// WebApi routes
    /// </summary>
    public static class WebApiRoutes
    {
        /// <summary>
        /// Registers the routes.
        /// </summary>
        /// <param name="config">The config.</param>
        /// <returns>HttpConfiguration.</returns>
        public static HttpConfiguration RegisterRoutes(HttpConfiguration config)
        {
            // The digits-only constraint means a non-numeric id does not match this route, while a
            // request with no id still matches because id is optional and may hold no digits.
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional },
                    constraints: new { id = @"\d*" }
            );

            return config;
        }
    }
}
