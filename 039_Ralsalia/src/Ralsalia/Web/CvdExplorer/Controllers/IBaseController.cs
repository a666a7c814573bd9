/*
 * Defines the choices for filtering the CVD list and an interface over controller operations:
 * rendering views, redirecting, setting status codes and streaming files.
 */
namespace Ralsalia.Web.CvdExplorer.Controllers {
    using System.IO;
    using System.Web;
    using System.Web.Mvc;

    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Common.Win32Interop;

    public enum FilterType {
        None,
        ByCvdName,
        ByUserName
    }

    public interface IBaseController {
        ViewResult View(string view, object model);
        RedirectResult Redirect(string url);
        /// <summary>
        /// Overload that redirects by CVD id and a path within it instead of a ready URL.
        /// </summary>
        RedirectResult Redirect(long cvdId, string path);
        void SetHttpStatusCode(int statusCode);
        string GetAppPath();
        string GetCurrentUser();
        ActionResult CreateFileStreamResult(string name, Stream stream, string type, long size);
        SessionToken GetCurrentUserToken();
        void RequestHeaderBrowser(out string browser, out string version);
    }
}
