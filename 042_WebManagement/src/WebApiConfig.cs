/*
 * Configures Web API: lets the JSON formatter handle text content types, registers the route sets
 * in a fixed order, then adds the global filters.
 */
using System.Net.Http.Headers;
using System.Web.Http.Filters;
using Web.Management.App_Start;
using Web.Management.Core.Filters;

namespace Web.Management
{
    /// <summary>
    /// WebApi Configuration
    /// </summary>
    public static class WebApiConfig
    {
        /// <summary>
        /// Registers the web api.
        /// </summary>
        /// <param name="config">The config.</param>
        public static void Register(System.Web.Http.HttpConfiguration config)
        {
            // Requests whose Accept header lists text/html can then be answered with JSON.
            config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/html"));
            config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/plain"));

            // Routes are tried in the order added, so the specific resource routes come before the
            // generic api/{controller}/{id} route.
            RvmRoutes.RegisterRoutes(config);
            AdapterRoutes.RegisterRoutes(config);
            WebApiRoutes.RegisterRoutes(config);
            
            config.Filters.Add(new ExceptionAttribute());
            config.Filters.Add(new CustomActionFilterAttribute());
            config.Filters.Add(new ApiVersionFilterAttribute());
        }
    }
}
