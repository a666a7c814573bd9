/*
 * Maps the statistics endpoints onto the adapter controller: listing entities, collecting
 * statistics a page at a time with or without a starting timestamp, and pruning by timestamp.
 * Every route accepts only GET, and the configuration passed in is returned so the call can be
 * chained.
 */
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Routing;

namespace Web.Management.App_Start
{
    /// <summary>
    /// Statistics adapter routes
    /// </summary>
    public class AdapterRoutes
    {
        /// <summary>
        /// Registers the routes.
        /// </summary>
        /// <param name="config">The config.</param>
        /// <returns>HttpConfiguration.</returns>
        public static HttpConfiguration RegisterRoutes(HttpConfiguration config)
        {
            // Takes no route parameters, so GetEntities is chosen by the defaults, not by anything
            // in the URL.
            config.Routes.MapHttpRoute(
                name: "GetEntities",
                routeTemplate: "statistics/entities/",
                defaults: new { controller = "adapter", action = "GetEntities" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get) });

            // Exactly one segment after collect binds to pageSize; statistics/collect/50 gives
            // GetStatistics a pageSize of 50. No default is supplied, so the segment is required.
            config.Routes.MapHttpRoute(
                name: "GetStatistics",
                routeTemplate: "statistics/collect/{pageSize}",
                defaults: new { controller = "adapter", action = "GetStatistics" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get) });

            // Seven segments after collect: the page size, then a timestamp split into year,
            // month, day, hour, minute and second. Segment count alone separates this route from
            // the previous one.
            config.Routes.MapHttpRoute(
                name: "GetFilteredStatistics",
                routeTemplate: "statistics/collect/{pageSize}/{year}/{month}/{day}/{hour}/{minute}/{second}",
                defaults: new { controller = "adapter", action = "GetFilteredStatistics" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get) });

            // Takes the same six timestamp segments but no page size, and is bound to GET like the
            // read routes.
            config.Routes.MapHttpRoute(
                name: "PruneStatistics",
                routeTemplate: "statistics/prune/{year}/{month}/{day}/{hour}/{minute}/{second}",
                defaults: new { controller = "adapter", action = "PruneStatistics" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get) });

            return config;
        }
    }
}
