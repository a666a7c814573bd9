using System.Web;
using System.Web.Mvc;
using Ralsalia.Management.Common;
using Web.Common.WebEnv;

namespace Web.Management.Core.Filters
{
    /// <summary>
    /// The global authorization of the page controllers: a request passes when the web environment
    /// holds the user's session data, or when the action or its controller is marked
    /// AllowAnonymous. Other requests get MVC's unauthorized result, which forms authentication
    /// sends to the login page.
    /// </summary>
    public class CustomAuthorizeAttribute : AuthorizeAttribute
    {
        public override void OnAuthorization(AuthorizationContext filterContext)
        {
            var action = filterContext.ActionDescriptor;
            if (action.IsDefined(typeof(AllowAnonymousAttribute), true)
                || action.ControllerDescriptor.IsDefined(typeof(AllowAnonymousAttribute), true))
            {
                return;
            }
            base.OnAuthorization(filterContext);
        }

        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            try
            {
                return RealWebEnv.Instance.GetSessionData() != null;
            }
            catch (SessionNotAuthenticatedException)
            {
                return false;
            }
        }
    }
}
