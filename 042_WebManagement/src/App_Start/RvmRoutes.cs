/*
 * Defines the REST surface for instances, entitlements, source VMs and policies, plus a version
 * endpoint and a catch-all for HEAD requests. RegisterRoutes calls one private helper per
 * resource, and each helper appends to the same route collection; the configuration is then
 * returned for chaining. Many routes share a template and differ only in their HTTP method
 * constraint, so a GET, a PUT and a DELETE on policies/{id} reach three different actions. Routes
 * are tried in the order they were added, so the order of the helpers matters wherever templates
 * overlap.
 */
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Routing;

namespace Web.Management.App_Start
{
    /// <summary>
    /// Rvm REST API routes
    /// </summary>
    public class RvmRoutes
    {
        /// <summary>
        /// Appended to every route name only. It never appears in a template, so the request URLs
        /// carry no version segment.
        /// </summary>
        private const string Version = "v1";

        /// <summary>
        /// Registers the routes.
        /// </summary>
        /// <param name="config">The config.</param>
        /// <returns>HttpConfiguration.</returns>
        public static HttpConfiguration RegisterRoutes(HttpConfiguration config)
        {
            // Each helper appends to config.Routes, so this call order fixes the order in which
            // routes are tried. Route names must stay unique across all helpers because adding a
            // duplicate name throws.
            RegisterInstancesRoutes(config);
            RegisterEntitlementsRoutes(config);
            RegisterSourceVmsRoutes(config);
            RegisterPoliciesRoutes(config);
            // The misc routes go last because their HEAD route uses the generic
            // {controller}/{action} template, which can match any path of two segments or fewer.
            RegisterMiscRoutes(config);
            return config;
        }

        /// <summary>
        /// Registers five policy routes over two templates: policies for the collection and
        /// policies/{id} for a single item. The HTTP method selects the action.
        /// </summary>
        private static void RegisterPoliciesRoutes(HttpConfiguration config)
        {
            // The id segment is required because no default is supplied, so a GET on policies
            // alone skips this route and matches the next one.
            config.Routes.MapHttpRoute(
                name: string.Format("Policies{0}", Version),
                routeTemplate: "policies/{id}",
                defaults: new { controller = "policies", action = "GetPolicy" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get) });

            config.Routes.MapHttpRoute(
                name: string.Format("GetAllPolicies{0}", Version),
                routeTemplate: "policies",
                defaults: new { controller = "policies", action = "GetAllPolicies" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get) });

            // Uses the same template as GetPolicy; only the method constraint tells the two routes
            // apart.
            config.Routes.MapHttpRoute(
                name: string.Format("UpdatePolicy{0}", Version),
                routeTemplate: "policies/{id}",
                defaults: new { controller = "policies", action = "UpdatePolicy" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Put) });

            // A POST to the collection path creates a policy. A POST to policies/{id} matches none
            // of these policy routes.
            config.Routes.MapHttpRoute(
                name: string.Format("CreatePolicy{0}", Version),
                routeTemplate: "policies",
                defaults: new { controller = "policies", action = "CreatePolicy" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Post) });

            config.Routes.MapHttpRoute(
                name: string.Format("DeletePolicy{0}", Version),
                routeTemplate: "policies/{id}",
                defaults: new { controller = "policies", action = "DeleteInstance" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Delete) });
        }

        /// <summary>
        /// Adds the routes that belong to no single resource: a version endpoint and a catch-all
        /// for HEAD requests.
        /// </summary>
        private static void RegisterMiscRoutes(HttpConfiguration config)
        {
            // Has no action and no method constraint, so Web API chooses the action on the version
            // controller from the request's HTTP method, whatever verb is sent to version.
            config.Routes.MapHttpRoute(
                name: string.Format("Version{0}", Version),
                routeTemplate: "version",
                defaults: new { controller = "version" });

            // Takes any HEAD request of at most two segments that an earlier route has not
            // matched, reading the segments as controller and action. A HEAD on the root falls
            // back to version/Head, while a HEAD on instances/5 asks the instances controller for
            // an action named 5.
            config.Routes.MapHttpRoute(
                name: string.Format("Headers{0}", Version),
                routeTemplate: "{controller}/{action}",
                defaults: new { controller = "version", action = "Head" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Head) });
        }

        /// <summary>
        /// Source VMs follow the same collection and item pattern as policies, with POST on the
        /// collection registering a new source VM.
        /// </summary>
        private static void RegisterSourceVmsRoutes(HttpConfiguration config)
        {
            // A GET with an id returns one source VM; a GET with no id segment falls through to
            // the next route.
            config.Routes.MapHttpRoute(
                name: string.Format("SourceVms{0}", Version),
                routeTemplate: "sourcevms/{id}",
                defaults: new { controller = "sourcevms", action = "GetSourceVm" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get) });

            config.Routes.MapHttpRoute(
                name: string.Format("GetAllSourceVms{0}", Version),
                routeTemplate: "sourcevms",
                defaults: new { controller = "sourcevms", action = "GetAllSourceVms" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get) });

            config.Routes.MapHttpRoute(
                name: string.Format("UpdateSourceVms{0}", Version),
                routeTemplate: "sourcevms/{id}",
                defaults: new { controller = "sourcevms", action = "UpdateSourceVm" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Put) });

            config.Routes.MapHttpRoute(
                name: string.Format("RegisterSourceVms{0}", Version),
                routeTemplate: "sourcevms",
                defaults: new { controller = "sourcevms", action = "RegisterSourceVm" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Post) });

            // DELETE on sourcevms/{id} is the third method on this template, alongside GET and
            // PUT.
            config.Routes.MapHttpRoute(
                name: string.Format("DeleteSourceVms{0}", Version),
                routeTemplate: "sourcevms/{id}",
                defaults: new { controller = "sourcevms", action = "DeleteSourceVm" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Delete) });
        }

        /// <summary>
        /// Registers the flat collection and item routes, then four user lookups. The lookups
        /// differ by segment count and by the literal sourceVMs segment.
        /// </summary>
        private static void RegisterEntitlementsRoutes(HttpConfiguration config)
        {
            // GET and POST share the entitlements path. No GET route exists for entitlements/{id},
            // so that item path answers only DELETE.
            config.Routes.MapHttpRoute(
                name: string.Format("GetAllEntitlements{0}", Version),
                routeTemplate: "entitlements",
                defaults: new { controller = "entitlements", action = "GetAllEntitlements" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get) });

            config.Routes.MapHttpRoute(
                name: string.Format("CreateEntitlement{0}", Version),
                routeTemplate: "entitlements",
                defaults: new { controller = "entitlements", action = "CreateEntitlement" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Post) });

            config.Routes.MapHttpRoute(
                name: string.Format("DeleteEntitlement{0}", Version),
                routeTemplate: "entitlements/{id}",
                defaults: new { controller = "entitlements", action = "DeleteEntitlement" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Delete) });

            // Exactly one segment after users binds to userName.
            config.Routes.MapHttpRoute(
                name: string.Format("GetSourceVMsForUser{0}", Version),
                routeTemplate: "entitlements/users/{userName}",
                defaults: new { controller = "entitlements", action = "GetSourceVMsForUser" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get) });

            // Two segments after users are read as domain and then userName, so
            // entitlements/users/D/U gives domain D and userName U. Segment count alone separates
            // this route from the previous one.
            config.Routes.MapHttpRoute(
                name: string.Format("GetSourceVMsForUserWithDomain{0}", Version),
                routeTemplate: "entitlements/users/{domain}/{userName}",
                defaults: new { controller = "entitlements", action = "GetSourceVMsForUserWithDomain" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get) });

            // The literal sourceVMs segment keeps this five-segment path apart from the domain
            // form. For example, entitlements/users/U/sourceVMs/7 gives userName U and sourceVmId
            // 7.
            config.Routes.MapHttpRoute(
                name: string.Format("GetEntitlementForUser{0}", Version),
                routeTemplate: "entitlements/users/{userName}/sourceVMs/{sourceVmId}",
                defaults: new { controller = "entitlements", action = "GetEntitlementForUser" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get) });

            // Six segments: domain, userName, the literal sourceVMs, then the source VM id. For
            // example, entitlements/users/D/U/sourceVMs/7.
            config.Routes.MapHttpRoute(
                name: string.Format("GetEntitlementForDomainUser{0}", Version),
                routeTemplate: "entitlements/users/{domain}/{userName}/sourceVMs/{sourceVmId}",
                defaults: new { controller = "entitlements", action = "GetEntitlementForDomainUser" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get) });
        }

        /// <summary>
        /// Registers item CRUD on instances/{id}, state changes on literal sub-segments, key
        /// management on instances/{id}/keys, a status route, and two routes that bind the segment
        /// as guid rather than id.
        /// </summary>
        private static void RegisterInstancesRoutes(HttpConfiguration config)
        {
            // The order of properties in the defaults object (action before controller) has no
            // effect on matching; only the names and values count.
            config.Routes.MapHttpRoute(
                name: string.Format("GetInstance{0}", Version),
                routeTemplate: "instances/{id}",
                defaults: new { action = "GetInstance", controller = "instances" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get) });

            config.Routes.MapHttpRoute(
                name: string.Format("GetAllInstances{0}", Version),
                routeTemplate: "instances",
                defaults: new { controller = "instances", action = "GetAllInstances" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get) });

            config.Routes.MapHttpRoute(
                name: string.Format("RegisterInstance{0}", Version),
                routeTemplate: "instances",
                defaults: new { controller = "instances", action = "RegisterInstance" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Post) });

            // Uses the same template as GetInstance and DeleteInstance; the PUT constraint selects
            // UpdateInstance.
            config.Routes.MapHttpRoute(
                name: string.Format("UpdateInstance{0}", Version),
                routeTemplate: "instances/{id}",
                defaults: new { action = "UpdateInstance", controller = "instances" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Put) });

            // Each state change (revoke, wipe, archive, reactivate) is a PUT on its own literal
            // sub-segment, so a PUT on instances/5/revoke reaches RevokeInstance with id 5.
            config.Routes.MapHttpRoute(
                name: string.Format("RevokeInstance{0}", Version),
                routeTemplate: "instances/{id}/revoke",
                defaults: new { action = "RevokeInstance", controller = "instances" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Put) });

            config.Routes.MapHttpRoute(
                name: string.Format("WipeInstance{0}", Version),
                routeTemplate: "instances/{id}/wipe",
                defaults: new { action = "WipeInstance", controller = "instances" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Put) });

            config.Routes.MapHttpRoute(
                name: string.Format("ArchiveInstance{0}", Version),
                routeTemplate: "instances/{id}/archive",
                defaults: new { action = "ArchiveInstance", controller = "instances" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Put) });

            config.Routes.MapHttpRoute(
                name: string.Format("ReactivateInstance{0}", Version),
                routeTemplate: "instances/{id}/reactivate",
                defaults: new { action = "ReactivateInstance", controller = "instances" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Put) });

            config.Routes.MapHttpRoute(
                name: string.Format("DeleteInstance{0}", Version),
                routeTemplate: "instances/{id}",
                defaults: new { action = "DeleteInstance", controller = "instances" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Delete) });

            // The instances/{id}/keys template carries three routes split by method: GET reads the
            // key, DELETE removes it and PUT updates it.
            config.Routes.MapHttpRoute(
                name: string.Format("GetInstanceKey{0}", Version),
                routeTemplate: "instances/{id}/keys",
                defaults: new { action = "GetInstanceKey", controller = "instances" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get) });

            config.Routes.MapHttpRoute(
                name: string.Format("DeleteInstanceKey{0}", Version),
                routeTemplate: "instances/{id}/keys",
                defaults: new { action = "DeleteInstanceKey", controller = "instances" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Delete) });

            config.Routes.MapHttpRoute(
                name: string.Format("UpdateInstanceKey{0}", Version),
                routeTemplate: "instances/{id}/keys",
                defaults: new { action = "UpdateInstanceKey", controller = "instances" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Put) });

            // Has no method constraint, so every HTTP method on instances/{id}/status reaches
            // UpdateInstanceStatus.
            config.Routes.MapHttpRoute(
                name: string.Format("UpdateInstanceStatus{0}", Version),
                routeTemplate: "instances/{id}/status",
                defaults: new { controller = "instances", action = "UpdateInstanceStatus" });

            // Binds the segment under the name guid, not id, so the action receives the value as
            // guid. The literal policies segment keeps this route distinct from the status and
            // keys routes.
            config.Routes.MapHttpRoute(
                name: string.Format("GetInstancePolicies{0}", Version),
                routeTemplate: "instances/{guid}/policies",
                defaults: new { controller = "instances", action = "GetInstancePolicies" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get) });

            // The route name and the action differ here: a GET on instances/{guid}/setup runs
            // InstanceReady, while JoinDomain plus the version suffix is the name to use when
            // referring to this route.
            config.Routes.MapHttpRoute(
                name: string.Format("JoinDomain{0}", Version),
                routeTemplate: "instances/{guid}/setup",
                defaults: new { controller = "instances", action = "InstanceReady" },
                constraints: new { httpMethod = new HttpMethodConstraint(HttpMethod.Get) });
        }
    }
}
