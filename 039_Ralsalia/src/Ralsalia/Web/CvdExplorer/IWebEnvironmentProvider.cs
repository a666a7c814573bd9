/*
 * Abstracts the web host services the explorer needs: API proxy and controller creation, MIME
 * lookup, forms login and logout, response headers, configuration, resources, application cache
 * and the auth cookie. MvcApplication installs a RealWebEnvironmentProvider at start-up through
 * WebEnvironment.SetProvider.
 */
namespace Ralsalia.Web.CvdExplorer {
    using System.Web;
    using System.Web.Caching;

    using Ralsalia.Common.Win32Interop;
    using Ralsalia.Web.CvdExplorer.Controllers;

    public interface IWebEnvironmentProvider {
        IUnifiedExplorerApiProxy CreateExplorerApiProxy(SessionToken sessionToken);
        IBaseController CreateBaseController();
        string GetMimeType(string path);
        IWin32 Win32 { get; }
        void FormsLogin(string userName, SessionToken sessionToken, bool adminMode);
        void FormsLogout(bool redirectToLoginPage);
        void AddResponseHeader(string key, string value);
        long GetMaxFileSizeConfig();
        void UpdateStoredUser(string userName);
        object GetGlobalResourceObject(string classKey, string resourceKey);
        /// <summary>
        /// Same lookup as the two-argument overload, with the culture given explicitly.
        /// </summary>
        object GetGlobalResourceObject(string classKey, string resourceKey, System.Globalization.CultureInfo culture);
        object GetApplicationCacheValue(string key);
        void SetApplicationCacheValue(string key, object value);
        Cache GetCacheObject();
        string GetAuthCookieUserName();
        void SetAuthCookie(string userName, bool deleteCookie);
    }
}
