/*
 * Implements the web environment against the live ASP.NET request and IIS. It builds the explorer
 * API proxy chain for a session token, and it maps file extensions to MIME types from a table
 * loaded once at construction. It also handles forms login and logout along with the session state
 * and cookies they rely on: FormsLogin stores the access id, session token and user name in
 * session, and FormsLogout disposes that token before clearing the session and expiring the
 * cookies. It further exposes the request cache, global resources, the message size limit from web
 * configuration, and an encrypted user-name cookie that SetAuthCookie writes and
 * GetAuthCookieUserName reads. The login, logout, cookie, header and cache members read
 * HttpContext.Current, so they need a current request.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Web.CvdExplorer
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.DirectoryServices;
    using System.Globalization;
    using System.Reflection;
    using System.ServiceModel.Configuration;
    using System.Web;
    using System.Web.Caching;
    using System.Web.Configuration;
    using System.Web.Security;

    using Ralsalia.Common;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.Win32Interop;
    using Ralsalia.Management.Common;
    using Ralsalia.Web.CvdExplorer.Controllers;

    public class RealWebEnvironmentProvider : IWebEnvironmentProvider
    {
        /// <summary>
        /// GetMimeType returns this for any extension the map lacks, and so for every lookup when
        /// the map failed to load.
        /// </summary>
        private const string MimeTypeOctetStream = "binary/octet-stream";
        private const string MimeMapPath = "IIS://localhost/MimeMap";
        private const string MimeMap = "MimeMap";
        private const string Extension = "Extension";
        private const string MimeType = "MimeType";
        /// <summary>
        /// Name of the cookie that holds the user name as a forms ticket string from
        /// StringEncryptor. SetAuthCookie writes it and GetAuthCookieUserName reads it.
        /// </summary>
        private const string UserNameCookie = "uNameEncrypt";

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RealWebEnvironmentProvider));

        private readonly IWin32 win32;
        /// <summary>
        /// Keys are lower-cased extensions as read from IIS, and values are their MIME types. It is
        /// filled once per instance and only read afterwards.
        /// </summary>
        private readonly IDictionary<string, string> mimeTypeMap;

        public RealWebEnvironmentProvider()
        {
            win32 = new Win32Real();
            // The map is loaded here once, so each GetMimeType call is a dictionary lookup rather
            // than a query against IIS.
            mimeTypeMap = BuildMimeTypeMap();
        }

        /// <summary>
        /// Builds a chain: an impersonator for the token's user, wrapped by the retry proxy,
        /// wrapped by the unified proxy. The unified proxy also receives the token's admin mode and
        /// user name.
        /// </summary>
        public IUnifiedExplorerApiProxy CreateExplorerApiProxy(SessionToken sessionToken)
        {
            IUserImpersonator userImpersonator = new UserImpersonator(sessionToken);
            return new UnifiedExplorerApiProxy(new ExplorerApiRetryProxy(userImpersonator), sessionToken.AdminMode, sessionToken.Username);
        }

        public IBaseController CreateBaseController()
        {
            return null;
        }

        /// <summary>
        /// The extension is lower-cased and prefixed with a dot, so "Report.PDF" is looked up as
        /// ".pdf". Stored keys only match if they carry that leading dot.
        /// </summary>
        public string GetMimeType(string path)
        {
            var extension = "." + StringUtils.GetFileExtension(path).ToLower();

            if (!mimeTypeMap.ContainsKey(extension))
            {
                return MimeTypeOctetStream;
            }

            return mimeTypeMap[extension];
        }

        public IWin32 Win32
        {
            get
            {
                return win32;
            }
        }

        /// <summary>
        /// Session entries are written before RedirectFromLoginPage sends the browser on, so the
        /// token is stored under Session["AccessToken"] for later requests. DisposeSessionToken
        /// reads it from there at logout. The auth cookie path depends on adminMode.
        /// </summary>
        public void FormsLogin(string userName, SessionToken sessionToken, bool adminMode)
        {
            FormsAuthentication.SetAuthCookie(userName, false, adminMode ? ".MirageAdminWebAccess" : "/AdminExplorer");
            // A fresh GUID for each login. HttpOnly keeps page scripts from reading the cookie.
            var accessId = Guid.NewGuid().ToString();

            // Add a cookie to persist the Access Id in the browser
            HttpContext.Current.Response.Cookies.Add
            (
                new HttpCookie("AccessId", accessId) 
                {
                    HttpOnly = true
                }
            );

            // Also store the Access Id and SessionToken in server-side session storage, so they're available when the Access Id cookie is sent again
            HttpContext.Current.Session["AccessId"] = accessId;
            HttpContext.Current.Session["AccessToken"] = sessionToken;
            HttpContext.Current.Session["WebUsername"] = userName;
            FormsAuthentication.RedirectFromLoginPage(userName, false);
        }

        public void AddResponseHeader(string key, string value)
        {
            HttpContext.Current.Response.Headers.Add(key, value);
        }

        /// <summary>
        /// DisposeSessionToken must run first, while the session still holds the token. After
        /// SignOut the session is cleared, abandoned and emptied, then the forms and AccessId
        /// cookies are expired. With redirectToLoginPage false, the caller decides the response.
        /// </summary>
        public void FormsLogout(bool redirectToLoginPage)
        {
            DisposeSessionToken();

            FormsAuthentication.SignOut();

            HttpContext.Current.Session.Clear();
            HttpContext.Current.Session.Abandon();
            HttpContext.Current.Session.RemoveAll();
            ClearAuthCookie(FormsAuthentication.FormsCookieName);
            ClearAuthCookie("AccessId");
            
            if (redirectToLoginPage)
            {
                FormsAuthentication.RedirectToLoginPage();
            }
        }

        private static void DisposeSessionToken()
        {
            // The session token will be disposed when using the current cookie login session - signout in this case is done by the user manually
            var sessionToken = (SessionToken) HttpContext.Current.Session["AccessToken"];
            // A missing entry gives null and is skipped. An entry of another type makes the cast
            // above throw.
            if (sessionToken != null)
            {
                sessionToken.Dispose();
            }
        }

        /// <summary>
        /// Only cookies the browser actually sent are touched. An empty value with an expiry one
        /// year back makes the browser delete the cookie.
        /// </summary>
        private static void ClearAuthCookie(string name)
        {
            if (HttpContext.Current.Request.Cookies[name] != null)
            {
                HttpContext.Current.Response.Cookies[name].Value = string.Empty;
                HttpContext.Current.Response.Cookies[name].Expires = DateTime.Now.AddYears(-1);
            }
        }

        /// <summary>
        /// A plain, unencrypted cookie kept for seven days, separate from the encrypted user-name
        /// cookie handled by SetAuthCookie.
        /// </summary>
        public void UpdateStoredUser(string userName)
        {
            HttpCookie cookie = new HttpCookie("userName", userName);
            cookie.Expires = DateTime.Now.AddDays(7.0);
            HttpContext.Current.Response.SetCookie(cookie);
        }

        /// <summary>
        /// Reads the IIS MIME map by reflection: the runtime type of the first entry is used to
        /// read the Extension and MimeType properties of every entry. A later duplicate extension
        /// overwrites an earlier one. Any exception is logged as a warning and yields an empty
        /// dictionary, so a failure here does not stop construction.
        /// </summary>
        private static IDictionary<string, string> BuildMimeTypeMap()
        {
            try
            {
                var mimeMap = new Dictionary<string, string>();
                using (DirectoryEntry masterEntry = new DirectoryEntry(MimeMapPath))
                {
                    var maps = masterEntry.Properties[MimeMap];
                    var mapType = maps[0].GetType();
                    foreach (var map in maps)
                    {
                        var extension = mapType.InvokeMember(Extension, BindingFlags.GetProperty, null, map, null) as string;
                        var type = mapType.InvokeMember(MimeType, BindingFlags.GetProperty, null, map, null) as string;

                        // Keys are lower-cased to match the lower-cased lookup in GetMimeType.
                        mimeMap[StringUtils.ToLower(extension)] = type;
                        logger.TraceFormat("Loaded MIME type mapping - ext: {0}, type: {1}", extension, type);
                    }

                    logger.DebugFormat("Loaded MIME type mapping, {0} entries total", mimeMap.Count);

                    return mimeMap;
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Error loading MIME type map from IIS", ex);
                return new Dictionary<string, string>();
            }
        }

        public object GetGlobalResourceObject(string classKey, string resourceKey)
        {
            return HttpContext.GetGlobalResourceObject(classKey, resourceKey);
        }

        /// <summary>
        /// ResourceUtils.GetResourceString tries this culture-specific overload first, then falls
        /// back to the two-argument one when this returns null.
        /// </summary>
        public object GetGlobalResourceObject(string classKey, string resourceKey, CultureInfo culture)
        {
            return HttpContext.GetGlobalResourceObject(classKey, resourceKey, culture);
        }

        public object GetApplicationCacheValue(string key)
        {
            return HttpContext.Current.Cache[key];
        }

        public void SetApplicationCacheValue(string key, object value)
        {
            HttpContext.Current.Cache[key] = value;
        }

        public Cache GetCacheObject()
        {
            return HttpContext.Current.Cache;
        }

        /// <summary>
        /// Reads MaxReceivedMessageSize of the first netTcp binding in the application's root web
        /// configuration. If the file, the section group or a binding cannot be read, the error is
        /// logged and a fallback of 32 GB plus 10 MB is returned: 34,359,738,368 + 10,485,760 =
        /// 34,370,224,128 bytes.
        /// </summary>
        public long GetMaxFileSizeConfig()
        {
            try
            {
                Configuration config = WebConfigurationManager.OpenWebConfiguration("~");
                ServiceModelSectionGroup group = ServiceModelSectionGroup.GetSectionGroup(config);
                BindingsSection bindings = group.Bindings;
                return bindings.NetTcpBinding.Bindings[0].MaxReceivedMessageSize;
            }
            catch (Exception)
            {
                logger.Error("Failed to read netTcp ExplorerBinding MaxReceivedMessageSize config.");
            }

            return 32L * SizeUtils.GB + 10L * SizeUtils.MB;
        }

        /// <summary>
        /// Returns the decrypted user name, or an empty string when the cookie is absent.
        /// StringEncryptor.Decrypt also returns an empty string when the value cannot be decrypted.
        /// </summary>
        public string GetAuthCookieUserName()
        {
            string authCookieUserName = string.Empty;
            try
            {
                var cookie = (HttpContext.Current.Request.Cookies[UserNameCookie]);
                string authCookie = "";
                if (cookie != null)
                {
                    authCookie = StringEncryptor.Decrypt(cookie.Value);
                }

                return authCookie;
            }
            catch (Exception)
            {
            }

            return authCookieUserName; 
        }

        /// <summary>
        /// With deleteCookie, the value becomes an encrypted empty name and the expiry is set one
        /// month in the past, so the browser discards the cookie. Otherwise the cookie lasts one
        /// month. The ticket inside has its own one-day expiry from StringEncryptor.Encrypt.
        /// </summary>
        public void SetAuthCookie(string userName, bool deleteCookie)
        {
            int expiryMonths = 1;
            if (deleteCookie)
            {
                userName = String.Empty;
                expiryMonths = -1;
            }

            string encryptedUsername = StringEncryptor.Encrypt(userName);
            HttpCookie cookie = new HttpCookie(UserNameCookie, encryptedUsername);
            cookie.Expires = DateTime.Now.AddMonths(expiryMonths);
            HttpContext.Current.Response.SetCookie(cookie);
        }
    }
}
