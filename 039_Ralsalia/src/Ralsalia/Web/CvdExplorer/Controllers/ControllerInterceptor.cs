using System.IO;
using System.ServiceModel;
using System.Web.Mvc;
using Ralsalia.Common.Events;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Management.Common;

namespace Ralsalia.Web.CvdExplorer.Controllers
{
    /// <summary>
    /// Base class for the portal's controllers. Each helper delegates to the IBaseController from
    /// WebEnvironment when one is supplied, and falls back to the MVC Controller members otherwise,
    /// so the factory can replace request, session and response access wholesale.
    /// </summary>
    public abstract class ControllerInterceptor : Controller
    {
        private readonly IBaseController baseController;

        protected ControllerInterceptor()
        {
            // May be null; every helper below checks for null before choosing the delegated or the
            // built-in path.
            baseController = WebEnvironment.CreateBaseController();
        }

        /// <summary>
        /// Redirects to the listing of the given CVD.
        /// </summary>
        /// <param name="cvdId">The ID of the CVD to list.</param>
        /// <param name="path">The path inside the CVD.</param>
        /// <returns>Redirects to the listing of the given CVD.</returns>
        protected RedirectResult RedirectToCvd(long cvdId, string path)
        {
            if (baseController != null)
            {
                return baseController.Redirect(cvdId, path);
            }
            // The fallback lists the CVD at the given path, as the delegated branch does.
            return Redirect(Url.Action(MVC.Navigation.List(cvdId, path)));
        }

        /// <summary>
        /// Returns a view of the given name for the given model.
        /// </summary>
        /// <param name="view">The name of the view to be returned.</param>
        /// <param name="model">The model for the returned view.</param>
        /// <returns>Returns a view of the given name for the given model.</returns>
        protected ViewResult View(string view, object model)
        {
            if (baseController != null)
            {
                return baseController.View(view, model);
            }
            // Calls the (view, master, model) overload with a null master; calling View(view,
            // model) here would recurse into this method.
            return View(view, null, model);
        }

        /// <summary>
        /// Redirects to the given URL.
        /// </summary>
        /// <param name="url">The target URL to redirect to.</param>
        /// <returns>Redirects to the given URL.</returns>
        protected new RedirectResult Redirect(string url)
        {
            if (baseController != null)
            {
                return baseController.Redirect(url);
            }
            // base is required; Redirect(url) would resolve to this method and recurse.
            return base.Redirect(url);
        }

        /// <summary>
        /// Retrieves the current user for this session.
        /// </summary>
        /// <returns>The name of the current user.</returns>
        protected string SafeGetCurrentUserName()
        {
            if (baseController != null)
            {
                return baseController.GetCurrentUser();
            }
            // Returns an empty string instead of throwing when the session has no usable token, so
            // callers can log or display a name without their own fault handling.
            try
            {
                var sessionToken = GetCurrentUserToken();
                // The name is only returned while the token handle is valid and the session holds
                // WebUsername; a valid token alone yields an empty string.
                if (!sessionToken.AccessTokenHandle.IsInvalid && Session["WebUsername"] != null)
                {
                    return Session["WebUsername"].ToString();
                }
                return string.Empty;
            }
            catch (FaultException<ManagementServerFaultCode>)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Sets the response status code of the HTTP request.
        /// </summary>
        /// <param name="statusCode">The HTTP status code.</param>
        protected void SetHttpStatusCode(int statusCode)
        {
            if (baseController != null)
            {
                baseController.SetHttpStatusCode(statusCode);
            }
            else
            {
                HttpContext.Response.StatusCode = statusCode;
            }
        }

        /// <summary>
        /// Creates a new instance of the <see cref="NonBufferredFileStreamResult" /> type with the provided stream size.
        /// </summary>
        /// <param name="name">The name of the downloaded file.</param>
        /// <param name="stream">The stream of the downloaded file.</param>
        /// <param name="type">The content type of the downloaded file.</param>
        /// <param name="size">The size of the downloaded file stream.</param>
        /// <param name="username">The name of the user executing the request.</param>
        /// <returns>A new instance of the <see cref="NonBufferredFileStreamResult" /> type.</returns>
        protected NonBufferredFileStreamResult CreateFileStreamResult(string name, Stream stream, string type, long size, string username)
        {
            return new NonBufferredFileStreamResult(name, stream, type, username) { FileSize = size };
        }

        /// <summary>
        /// Creates a new instance of the <see cref="NonBufferredFileStreamResult" /> type.
        /// </summary>
        /// <param name="name">The name of the downloaded file.</param>
        /// <param name="stream">The stream of the downloaded file.</param>
        /// <param name="type">The content type of the downloaded file.</param>
        /// <param name="username">The name of the user executing the request.</param>
        /// <returns>A new instance of the <see cref="NonBufferredFileStreamResult" /> type.</returns>
        protected NonBufferredFileStreamResult CreateFileStreamResult(
            string name,
            Stream stream,
            string type,
            string username)
        {
            return new NonBufferredFileStreamResult(name, stream, type, username);
        }

        /// <summary>
        /// Gets the access token as was returned during login.
        /// </summary>
        /// <returns>The current user's access token.</returns>
        /// <exception cref="FaultException{ManagementServerFaultCode}">Thrown when no valid token is available.</exception>
        protected SessionToken GetCurrentUserToken()
        {
            // Whichever source is used, a null token becomes a fault, so callers never receive
            // null.
            var token = baseController != null
                ? baseController.GetCurrentUserToken()
                : GetCurrentSessionToken();

            if (token == null)
            {
                throw new FaultException<ManagementServerFaultCode>(
                    new ManagementServerFaultCode(
                        ServerEventMajorCode.GENERAL_ERROR,
                        ServerEventMinorCode.NONE,
                        new string[0]));
            }

            return token;
        }

        private SessionToken GetCurrentSessionToken()
        {
            object sessionAccessId = Session["AccessId"];
            object cookieAccessId = Request.Cookies["AccessId"] != null
                ? Request.Cookies["AccessId"].Value
                : null;
            // The session token is only returned when the AccessId in the session equals the
            // AccessId cookie value; if either is missing or they differ, no token is returned and
            // the caller faults.
            if (sessionAccessId != null
                && cookieAccessId != null
                && sessionAccessId.ToString().Equals(cookieAccessId.ToString()))
            {
                return (SessionToken)Session["AccessToken"];
            }
            return null;
        }

        /// <summary>
        /// Retrieves the application's path relative to the domain root.
        /// </summary>
        /// <returns>The application's path (relative to the domain root).</returns>
        protected string GetAppPath()
        {
            return baseController != null
                ? baseController.GetAppPath()
                : Request.ApplicationPath;
        }

        /// <summary>
        /// Retrieves the browser and version information from an HTTP request.
        /// </summary>
        /// <param name="browser">The browser name.</param>
        /// <param name="version">The browser version.</param>
        protected void RequestHeaderBrowser(out string browser, out string version)
        {
            if (baseController != null)
            {
                baseController.RequestHeaderBrowser(out browser, out version);
            }
            else
            {
                browser = Request.Browser.Browser;
                version = Request.Browser.Version;
            }
        }
    }
}
