/*
 * Action filter that rejects REST API calls from clients reporting an API version older than the
 * configured one. The CheckApiVersion, ApiVersionHeaderName and ApiVersion settings are read once,
 * when the attribute is built, and an unparsable ApiVersion makes construction throw. Per request,
 * the check runs only when it is enabled, the controller is a BaseApiController whose
 * IsRestApiController returns true, and its class lacks IgnoreApiVersionAttribute. Every rejection
 * throws ApiVersionMismatchException.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Ralsalia.Common.Logger;
using Web.Management.Controllers;

namespace Web.Management.Core.Filters
{
    public class ApiVersionFilterAttribute : ActionFilterAttribute
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (ApiVersionFilterAttribute));
        private readonly bool checkApiVersion;
        private readonly string apiVersionHeader;
        private readonly Version apiVersion;

        public ApiVersionFilterAttribute()
        {
            // Only the exact string "1" enables the check; any other value, or a missing key,
            // disables it.
            checkApiVersion = "1".Equals(ConfigurationManager.AppSettings["CheckApiVersion"]);
            apiVersionHeader = ConfigurationManager.AppSettings["ApiVersionHeaderName"];
            Version currentApiVersion;
            if(!Version.TryParse(ConfigurationManager.AppSettings["ApiVersion"], out currentApiVersion))
            {
                throw new Exception(string.Format("Server version {0} is invalid, check ApiVersion in web.config file", ConfigurationManager.AppSettings["ApiVersion"]));
            }
            apiVersion = currentApiVersion;
        }

        public override void OnActionExecuting(HttpActionContext ctx)
        {
            if (!checkApiVersion)
            {
                base.OnActionExecuting(ctx);
                return;
            }

            var controller = ctx.ControllerContext.Controller as BaseApiController;
           
            if (controller != null && controller.IsRestApiController())
            {
                // With inherit set to false, only an attribute on the controller's own class
                // counts, not one on a base class.
                var ignoreApiVersionCheck = controller.GetType().GetCustomAttributes(typeof(IgnoreApiVersionAttribute), false).Any(); 
                if (ignoreApiVersionCheck)
                {
                    base.OnActionExecuting(ctx);
                    return;
                }
                IEnumerable<string> headerIter;
                if (!ctx.Request.Headers.TryGetValues(apiVersionHeader, out headerIter))
                {
                    logger.Debug("Api version header is missing from request - rejecting request");
                    throw new ApiVersionMismatchException();
                }

                var apiVersionHeaders = new List<string>(headerIter);
                // Exactly one header value is needed; more than one value, such as a repeated
                // header, is rejected.
                if (apiVersionHeaders.Count != 1)
                {
                    logger.Debug($"Expected 1 api version header, currently there are {apiVersionHeaders.Count} headers - rejecting request");
                    throw new ApiVersionMismatchException();
                }

                var currentApiVersion = apiVersionHeaders[0];
                Version parsedApiVersion;
                if(!Version.TryParse(currentApiVersion, out parsedApiVersion))
                {
                    logger.DebugFormat("Client API version {0} has invalid format - rejecting", currentApiVersion);
                    throw new ApiVersionMismatchException();
                }

                // Equal or newer versions pass. With a configured 2.1, a client sending 2.0 is
                // rejected, while 2.1 or 3.0 pass. Missing components compare lower, so a client
                // sending 2.1 is rejected against a configured 2.1.0.
                if (parsedApiVersion < apiVersion)
                {
                    logger.DebugFormat("Api version mismatch got {0} expected {1}", currentApiVersion, apiVersion);
                    throw new ApiVersionMismatchException();
                }
            }

            base.OnActionExecuting(ctx);
        }
    }

    /// <summary>
    /// Carries a fixed upgrade message whatever the cause of the rejection.
    /// </summary>
    public class ApiVersionMismatchException : Exception
    {
        public ApiVersionMismatchException()
            : base("You need to upgrade your client")
        {
        }  
    }

    /// <summary>
    /// Marks a controller class whose actions skip the version check; it is allowed on classes
    /// only.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class IgnoreApiVersionAttribute : Attribute
    {
    }
}
