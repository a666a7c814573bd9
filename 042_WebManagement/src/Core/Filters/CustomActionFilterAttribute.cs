using System.Linq;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Web.Management.Controllers;

namespace Web.Management.Core.Filters
{
    /// <summary>
    /// The global filter of the API controllers: before an action runs, a request that carries
    /// basic credentials is authenticated, and the user's session data must then be found; an
    /// action marked CustomActionAuthorize(ForceAuthorization = false) is let through without.
    /// The failures (LoginFailureException, SessionNotAuthenticatedException) are answered by
    /// ExceptionAttribute.
    /// </summary>
    public class CustomActionFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            var controller = actionContext.ControllerContext.Controller as BaseApiController;
            var authorize = actionContext.ActionDescriptor.GetCustomAttributes<CustomActionAuthorizeAttribute>().FirstOrDefault();
            if (controller != null && (authorize == null || authorize.ForceAuthorization))
            {
                controller.webEnvObj.DoBasicAuthentication();
                controller.webEnvObj.GetSessionData();
            }
            base.OnActionExecuting(actionContext);
        }
    }
}
