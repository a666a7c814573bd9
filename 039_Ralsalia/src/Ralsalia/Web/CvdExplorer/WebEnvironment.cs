/*
 * Static entry point that forwards every call unchanged to one IWebEnvironmentProvider set through
 * SetProvider. Code such as ResourceUtils reaches the request, session, cookies, cache and
 * resources through it. The provider is a single static field shared by all requests and threads.
 * SetProvider must run before any other member, because until then each call dereferences a null
 * field and throws.
 */
using Ralsalia.Common.Win32Interop;

namespace Ralsalia.Web.CvdExplorer
{
    using System.Globalization;
    using System.Web.Caching;

    using Ralsalia.Web.CvdExplorer.Controllers;

    public class WebEnvironment
    {
        private static IWebEnvironmentProvider provider;

        /// <summary>
        /// Replaces the provider for the whole process. Each forwarding call reads the field once,
        /// so a call already in progress keeps the instance it read.
        /// </summary>
        public static void SetProvider(IWebEnvironmentProvider p)
        {
            provider = p;
        }

        public static IUnifiedExplorerApiProxy CreateExplorerApiProxy(SessionToken sessionToken)
        {
            return provider.CreateExplorerApiProxy(sessionToken);
        }

        public static IBaseController CreateBaseController()
        {
            return provider.CreateBaseController();
        }

        public static string GetMimeType(string path)
        {
            return provider.GetMimeType(path);
        }

        public static IWin32 Win32
        {
            get { return provider.Win32; }
        }

        public static void FormsLogin(string userName, SessionToken sessionToken, bool adminMode)
        {
            provider.FormsLogin(userName, sessionToken, adminMode);
        }

        /// <summary>
        /// The real provider disposes the stored session token before clearing the session, so the
        /// session must still be available when this is called.
        /// </summary>
        public static void FormsLogout(bool redirectToLoginPage)
        {
            provider.FormsLogout(redirectToLoginPage);
        }

        public static void UpdateStoredUser(string userName)
        {
            provider.UpdateStoredUser(userName);
        }

        public static object GetGlobalResourceObject(string classKey, string resourceKey)
        {
            return provider.GetGlobalResourceObject(classKey, resourceKey);
        }

        /// <summary>
        /// ResourceUtils.GetResourceString calls this overload first with the user's culture, and
        /// calls the two-argument overload above when it returns null.
        /// </summary>
        public static object GetGlobalResourceObject(string classKey, string resourceKey, CultureInfo culture)
        {
            return provider.GetGlobalResourceObject(classKey, resourceKey, culture);
        }

        public static object GetApplicationCacheValue(string key)
        {
            return provider.GetApplicationCacheValue(key);
        }

        public static void SetApplicationCacheValue(string key, object value)
        {
            provider.SetApplicationCacheValue(key, value);
        }

        public static void AddResponseHeader(string key, string value)
        {
            provider.AddResponseHeader(key, value);
        }

        /// <summary>
        /// The real provider returns 34,370,224,128 bytes when the configuration cannot be read.
        /// </summary>
        public static long GetMaxFileSizeConfig()
        {
            return provider.GetMaxFileSizeConfig();
        }

        public static Cache GetCacheObject()
        {
            return provider.GetCacheObject();            
        }

        public static string GetAuthCookieUserName()
        {
            return provider.GetAuthCookieUserName();
        }

        public static void SetAuthCookie(string userName, bool deleteCookie)
        {
            provider.SetAuthCookie(userName, deleteCookie);
        }
    }
}
