using System.Web;
using Ralsalia.Common;
using Ralsalia.Common.Win32Interop;
using Web.Common.Auth;
using Web.Common.Proxy;

namespace Web.Common.WebEnv
{
    /// <summary>
    /// Entry point to the web environment. Every proxy it creates is IDisposable, and the caller
    /// owns and disposes it. Each proxy factory comes in a form that takes a SessionToken and a
    /// form that takes none. The RVM public proxy has only the token-free form. GetSessionData
    /// returns null when no session data exists, so callers must check for null before use. When
    /// SetSessionData is given formAuth false, the data is kept in the ASP.NET session object.
    /// Otherwise the forms-authentication attribute holds it. Both Login overloads return false on
    /// failure and explain the reason through failMsg. The longer overload, given
    /// checkSessionInProgress true, refuses to log in while a session is already in progress.
    /// SetCookie and GetCookie must agree on the isEcrypt flag for a given cookie key. A value
    /// stored encrypted must also be read with decryption on. GetDomainName returns an empty
    /// string, not null, when no domain is available.
    /// </summary>
    public interface IWebEnv
    {
        /// <summary>
        /// Creates a new web proxy.
        /// </summary>
        /// <param name="token">The session token.</param>
        /// <returns>The new web proxy object.</returns>
        IWebProxy CreateProxy(SessionToken token);

        /// <summary>
        /// Creates a new web proxy.
        /// </summary>
        /// <returns>The new web proxy object.</returns>
        IWebProxy CreateProxy();

        /// <summary>
        /// Creates a new web proxy for RVM.
        /// </summary>
        /// <returns>The new web proxy object.</returns>
        IWebRvmProxy CreateWebRvmProxy();

        /// <summary>
        /// Creates a new web proxy for RVM.
        /// </summary>
        /// <param name="token">The session token.</param>
        /// <returns>The new web proxy object.</returns>
        IWebRvmProxy CreateWebRvmProxy(SessionToken token);

        /// <summary>
        /// Creates a new anonymous web proxy for RVM.
        /// </summary>
        /// <returns></returns>
        IWebRvmPublicProxy CreateWebRvmPublicProxy();

        /// <summary>
        /// Gets the web config settings service object.
        /// </summary>
        IWebConfigSettingsService WebConfigSettingsService { get; }

        /// <summary>
        /// Gets the user preference settings service object.
        /// </summary>
        IUserPreferenceService UserPreferenceService { get; }

        /// <summary>
        /// Gets the global resource object.
        /// </summary>
        /// <param name="classKey">The key of the resource file of which the object is extracted from.</param>
        /// <param name="resourceKey">The object key.</param>
        /// <returns>The object from the global differencing resource of where the key equals to classKey.</returns>
        object GetGlobalResourceObject(string classKey, string resourceKey);

        /// <summary>
        /// Gets the HTTP request.
        /// </summary>
        /// <returns>The current HTTP request object.</returns>
        HttpRequestBase GetRequest();

        /// <summary>
        /// Gets the HTTP response.
        /// </summary>
        /// <returns>The current HTTP response object.</returns>
        HttpResponseBase GetResponse();

        /// <summary>
        /// Gets the HTTP session state.
        /// </summary>
        /// <returns>The current HTTP session state object.</returns>
        HttpSessionStateBase GetSession();

        /// <summary>
        /// Gets the HTTP application state.
        /// </summary>
        /// <returns></returns>
        HttpApplicationStateBase GetApplication();
        
        /// <summary>
        /// Gets the user session data.
        /// </summary>
        /// <returns>The object contains the user session data, or null if it doesn't exist.</returns>
        IUserData GetSessionData();

        /// <summary>
        /// Sets the user session data.
        /// </summary>
        /// <param name="userData">The session data object.</param>
        /// <param name="formAuth">Specifies whether to use form authentication attribute. 
        /// If set to false the session data will be kept using the ASP.NET session object.</param>
        void SetSessionData(IUserData userData, bool formAuth);

        /// <summary>
        /// Sets user login
        /// </summary>
        /// <param name="userName">user - domain</param>
        /// <param name="password">password</param>
        /// <param name="rememberUsername">To remember user login</param>
        /// <param name="failMsg">If failed this msg describes the reason</param>
        /// <returns>true if logged on</returns>
        bool Login(string userName, string password, bool rememberUsername, out string failMsg);

        /// <summary>
        /// Sets user login
        /// </summary>
        /// <param name="userNameAndDomain">user - domain</param>
        /// <param name="password">password</param>
        /// <param name="rememberUsername">To remember user login</param>
        /// <param name="checkSessionInProgress">If true won't login if session is already in progress</param>
        /// <param name="failMsg">If failed this msg describes the reason</param>
        /// <returns>true if logged on</returns>
        bool Login(string userNameAndDomain, string password, bool rememberUsername, bool checkSessionInProgress, out string failMsg);

        /// <summary>
        /// Performs a basic authentication action.
        /// </summary>
        void DoBasicAuthentication();

        /// <summary>
        /// Logout the current user from the environment.
        /// </summary>
        void Logout();

        /// <summary>
        /// Closes the session in the server side.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        void CloseSession(string sessionId);

        /// <summary>
        /// Sets a new cookie.
        /// </summary>
        /// <param name="httpCookieName">Cookie name</param>
        /// <param name="cookieKey">Key's name</param>
        /// <param name="cookieValue">New key's value</param>
        /// <param name="remember">Remeber setting</param>
        /// <param name="isEcrypt">True to encrypt and save the cookie</param>
        void SetCookie(string httpCookieName, string cookieKey, string cookieValue, bool remember, bool isEcrypt);

        /// <summary>
        /// Gets the cookie content.
        /// </summary>
        /// <param name="httpCookieName">Cookie name</param>
        /// <param name="cookieKey">Key's name</param>
        /// <param name="isEcrypt">True to decrypt the cookie</param>
        /// <returns>Cookie's value.</returns>
        string GetCookie(string httpCookieName, string cookieKey, bool isEcrypt);

        /// <summary>
        /// Gets the OsFlow util.
        /// </summary>
        IOsFlowUtils OsFlowUtil { get; }

        /// <summary>
        /// Returns the os host's name.
        /// </summary>
        /// <returns>The os host's name.</returns>
        string GetHostName();

        /// <summary>
        /// Returns the domain name.
        /// </summary>
        /// <returns>The domain name, when not available and empty string</returns>
        string GetDomainName();
    }
}
