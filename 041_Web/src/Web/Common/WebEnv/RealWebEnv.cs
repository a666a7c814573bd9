/*
 * Holds the web app's per-process environment as one shared instance: it wraps the current
 * HttpContext and authenticates users, either by a forms login or by a Basic Authorization header.
 * Both paths check credentials with a Windows logon, wrap the resulting token in a SessionToken
 * and store a UserData record. A forms login keeps that record in the session and also in
 * UserDataCache under the session ID plus a suffix. Basic authentication keeps it in the cache
 * under a one-way hash of the header. GetUserData reads these stores back, with the header hash
 * taking precedence, and Logout and CloseSession remove the entries.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using Web.Common.Auth;
using Web.Common.Proxy;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Management.Common;
using ConfigurationManager = System.Configuration.ConfigurationManager;
using Win32 = Ralsalia.Common.Win32Interop.Win32;

namespace Web.Common.WebEnv
{
    /// <summary>
    /// This is a singleton. Use the Instance field to get reference to the instance.
    /// </summary>
    public class RealWebEnv : IWebEnv
    {
        #region Private Data Members

        /// <summary>
        /// Named after the runtime type, so a subclass logs under its own name.
        /// </summary>
        protected readonly ILogger logger;
        /// <summary>
        /// Performs the Windows logon in IsWin32ValidUser; it is an interface field, so the logon
        /// call can be replaced.
        /// </summary>
        private IWin32 win32;
        private IFormsAuthentication formsAuth;
        private IWebConfigSettingsService webConfigSettingsService;
        private IUserPreferenceService userPreferenceService;
        private IOsFlowUtils osFlowUtils;
        /// <summary>
        /// Shared cache that holds UserData across requests, keyed either by session ID plus
        /// UserDataKey or by the hashed Basic header.
        /// </summary>
        private UserDataCache userDataCache;

        /// <summary>
        /// Both names are resolved once in the constructor and returned as they are by GetHostName
        /// and GetDomainName.
        /// </summary>
        private readonly string hostName;
        private readonly string domainName;

        #endregion

        #region Ctor

        /// <summary>
        /// Private so that the static Instance field is the only way to get an object; it runs
        /// once, on first use of the type.
        /// </summary>
        private RealWebEnv()
        {
            logger = LogFactory.GetLogger(GetType());
            win32 = new Win32Real();
            formsAuth = new FormsAuthenticationWrapper();
            // The settings and preference services receive this instance, so they depend on the
            // environment being built.
            webConfigSettingsService = new WebConfigSettingsService(this);
            userPreferenceService = new UserPreferenceService(this);
            osFlowUtils = new OsFlowUtils();
            userDataCache = UserDataCache.GetInstance();

            hostName = global::Web.Common.Utils.IpUtils.GetHostUsingNsLookup();

            // Reads the session cookie name from the sessionState config section; if the section
            // is missing the ASP.NET default name is used. GetUserData and Logout use this name.
            var sessionStateSection = ConfigurationManager.GetSection("system.web/sessionState") as SessionStateSection;
            sessionCookieName = sessionStateSection != null ? sessionStateSection.CookieName : DefaultSessionCookieName;

            // Domain.GetComputerDomain throws when the machine cannot resolve its domain; the
            // warning is logged and the domain name becomes an empty string instead of failing
            // construction.
            try
            {
                Domain domain = Domain.GetComputerDomain();
                domainName = domain.Name;
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to get machine domain name", ex);
                domainName = string.Empty;
            }

        }

        #endregion

        #region Proxies
        /// <summary>
        /// Constructs a new authenticated proxy from the current user context.
        /// </summary>
        /// <returns>The authenticated proxy</returns>
        public IWebProxy CreateProxy(SessionToken token)
        {
            // The proxy is built straight from the token given, with no session lookup.
            return new WebProxy(token);
        }

        public IWebProxy CreateProxy()
        {
            // GetSessionData throws SessionNotAuthenticatedException when no user is found, so
            // this overload works only inside an authenticated request.
            return CreateProxy(GetSessionData().UserToken);
        }

        public IWebRvmProxy CreateWebRvmProxy(SessionToken token)
        {
            // Calls made through the RVM proxy run under the token's user and go through a retry
            // wrapper.
            IUserImpersonator userImpersonator = new UserImpersonator(token);
            return new WebRvmProxy(new RvmApiRetryProxy(userImpersonator));
        }

        public IWebRvmPublicProxy CreateWebRvmPublicProxy()
        {
            // The public RVM proxy takes no token or impersonator.
            return new WebRvmPublicProxy(new RvmPublicApiRetryProxy());
        }

        public IWebRvmProxy CreateWebRvmProxy()
        {
            return CreateWebRvmProxy(GetSessionData().UserToken);
        }

        #endregion

        #region Environment

        public object GetConfigurationManagerSection(string sectionName)
        {
            return ConfigurationManager.GetSection(sectionName);
        }

        public object GetGlobalResourceObject(string classKey, string resourceKey)
        {
            return HttpContext.GetGlobalResourceObject(classKey, resourceKey);
        }

        public HttpRequestBase GetRequest()
        {
            // Returns null outside a request (for example on a background thread) and logs an
            // error; callers such as GetCookie dereference the result.
            if (null == HttpContext.Current)
            {
                logger.Error("Request is null!");
                return null;
            }

            return new HttpRequestWrapper(HttpContext.Current.Request);
        }

        public HttpResponseBase GetResponse()
        {
            // Unlike GetRequest, a missing context is not logged here.
            if (null == HttpContext.Current)
            {
                return null;
            }

            return new HttpResponseWrapper(HttpContext.Current.Response);
        }

        public HttpSessionStateBase GetSession()
        {
            if (null == HttpContext.Current)
            {
                return null;
            }

            // Session is null for requests whose handler has no session state, so a null result
            // here is normal and not an error.
            var sessionState = HttpContext.Current.Session;
            if (null == sessionState)
            {
                return null;
            }

            return new HttpSessionStateWrapper(sessionState);
        }

        public HttpApplicationStateBase GetApplication()
        {
            if (null == HttpContext.Current)
            {
                logger.Error("HttpContext.Current in null!");
                return null;
            }

            return new HttpApplicationStateWrapper(HttpContext.Current.Application);
        }
        #endregion

        #region Session data


        /// <summary>
        /// Builds the cache key for a forms-login user, for example session ID "abc" gives
        /// "abcUserData"; SetSessionData writes this key and CloseSession removes it.
        /// </summary>
        public static string GetUserDataKey(string sessionId)
        {
            return sessionId + UserDataKey;
        }

        /// <summary>
        /// Callers use this when a user must exist; it throws if nothing is found.
        /// </summary>
        public IUserData GetSessionData()
        {
            var userData = GetUserData();
            if (null == userData)
            {
                throw new SessionNotAuthenticatedException("Failed to load user");
            }

            return userData;
        }

        /// <summary>
        /// Gets the session's user data from the user cache
        /// or generates one using the user's encoded user-pass value
        /// </summary>
        /// <returns></returns>
        private IUserData GetUserData()
        {
            // Lookup order: the session value first, then the cache entry for the session cookie,
            // and last the cache entry for the Basic header hash.
            IUserData userData = null;
            HttpSessionStateBase sessionState = GetSession();
            // A Basic Authorization header makes basic auth win over the cookie lookup. The
            // cached entry for the header hash replaces any session value.
            bool hasValidHttpAuth = !String.IsNullOrWhiteSpace(GetEncodedUserData());
            //get user from session (if form-auth)
            if (sessionState != null)
            {
                // The "as UserData" cast yields null if the stored value has another type, which
                // then counts as no user.
                userData = sessionState[UserDataKey] as UserData;
            }

            //get user from cache by the session cookie
            if (userData == null && hasValidHttpAuth == false)
            {
                // The cookie value is the session ID, so this finds the entry that SetSessionData
                // stored under GetUserDataKey(sessionState.SessionID) during a forms login.
                HttpCookie cookie = GetRequest().Cookies[sessionCookieName];
                if (null != cookie)
                {
                    var userDataKey = GetUserDataKey(cookie.Value);
                    userData = userDataCache.GetUserData(userDataKey) as UserData;
                }
            }

            //get user from cache or create new (if authenticated and valid http-auth)
            if (hasValidHttpAuth)
            {
                // The raw header is never used as a key; only its one-way hash is, which matches
                // the key written by SetSessionData and DoBasicAuthentication. A cache miss sets
                // userData to null even if the session had a user.
                string encodedUserData = CryptoUtils.OneWayEncrypt(GetEncodedUserData());
                userData = userDataCache.GetUserData(encodedUserData) as UserData;
            }
            

            return userData;
        }

        /// <summary>
        /// Sets what is the user data for the current session if has been authenticated,
        /// if formAuth == true then the function will add the user data to the session, otherwise it will add the user data to the UserDataCache
        /// </summary>
        /// <param name="userData">The user data to associated with the current session</param>
        /// <param name="formAuth">true if this set is happening while Forms Authentication is being authentication</param>
        public void SetSessionData(IUserData userData, bool formAuth)
        {
            // With formAuth the record goes into both the session and the cache; with no session,
            // nothing is stored at all.
            if (formAuth)
            {
                HttpSessionStateBase sessionState = GetSession();
                if (null != sessionState)
                {
                    logger.TraceFormat("Adding user data. used form authentication. User: [{0}]", userData);
                    var userDataKey = GetUserDataKey(sessionState.SessionID);
                    sessionState[UserDataKey] = userData;
                    // The cache copy lets requests that reach a different session context find the
                    // user through the session cookie in GetUserData.
                    userDataCache.AddUserData(userDataKey, userData, UserDataCachePriority.AutoExpired);
                }
            }
            else
            {
                //create a hash for each user:pass encoded value
                var encodedHashedUserData = CryptoUtils.OneWayEncrypt(GetEncodedUserData());
                logger.TraceFormat("Adding user data. used basic authentication. User: [{0}]", userData);
                // Basic-auth entries use absolute expiry, so after it a later request has to log
                // on again through DoBasicAuthentication.
                userDataCache.AddUserData(encodedHashedUserData, userData, UserDataCachePriority.AbsoluteExpiry);
            }
        }

        #endregion

        #region Login

        public bool Login(string userNameAndDomain, string password, bool rememberUsername, out string failMsg)
        {
            // Defaults checkSessionInProgress to true, so a second forms login while a user is
            // already known is refused.
            return Login(userNameAndDomain, password, rememberUsername, true, out failMsg);
        }

        /// <summary>
        /// Does a complete login.
        /// This includes a win32 authentication and making sure the user has a role.
        /// </summary>
        /// <param name="userNameAndDomain">user name in the form of domain\username</param>
        /// <param name="password">user's password</param>
        /// <param name="rememberUsername">should remember username</param>
        /// <param name="checkSessionInProgress">fail if a user session is already in progress</param>
        /// <param name="failMsg">the message to show the user if login failed</param>
        /// <returns>a boolean value indicating whether the login was successful</returns>
        public bool Login(string userNameAndDomain, string password, bool rememberUsername, bool checkSessionInProgress, out string failMsg)
        {
            // IsUserSessionInProgress uses the same lookup as GetUserData, so a valid Basic header
            // or a cached session user both block the login.
            if (checkSessionInProgress && IsUserSessionInProgress())
            {
                failMsg = L10n.Login.SessionInProgress;
                return false;
            }

            IntPtr accessTokenHandle;
            string user;
            string domain;
            int win32Error;
            // Step 1: a Windows logon that yields an access token handle; on failure failMsg is
            // already set and the method returns false.
            bool result = IsWin32ValidUser(userNameAndDomain, password, out accessTokenHandle, out user, out domain, out failMsg, out win32Error);
            if (result)
            {
                //Get the role in managment api:
                BuiltInRoles roles;
                SessionToken sessionToken = CreateSessionToken(accessTokenHandle);
                // Step 2: asks the management server for the user's permissions; a user with no
                // built-in role fails here even with valid Windows credentials.
                result &= IsAuthorizedToDoFormsLogin(sessionToken, out roles, out failMsg);

                if (result)
                {
                    // Step 3 runs only once the user is authorized, as the directory name lookup
                    // reuses the same session token.
                    string activeDirectoryName = GetActiveDirectoryName(user, sessionToken);
                    //Login is successful, update Session State
                    SetSessionData(new UserData
                    {
                        UserName = user,
                        Name = activeDirectoryName,
                        UserDomain = domain,
                        UserToken = sessionToken,
                        UserRoles = roles,
                        UserCurrentRole = BuiltInRoleUtils.GetHighestRole(roles)
                    }, true);

                    //Do Forms Authentication
                    DoFormAuthentication(userNameAndDomain, password, rememberUsername);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the name of the windows user
        /// </summary>
        /// <param name="user">User name</param>
        /// <param name="sessionToken">Session token</param>
        /// <remarks>If there is problem to get the info, will be returned username as fallback value</remarks>
        private string GetActiveDirectoryName(string user, SessionToken sessionToken)
        {
            // Starts with the plain user name and replaces it only with a non-empty directory
            // name, so any proxy failure still leaves a usable display name.
            var username = user;
            try
            {
                var activeDirectoryName = string.Empty;
                logger.TraceFormat("Calling GetActiveDirectoryUserByUsername. username={0}", user);
                ActiveDirectoryEntity activeDirectoryUser = CreateProxy(sessionToken).GetActiveDirectoryUserByUsername(user);
                if (activeDirectoryUser != null)
                {
                    activeDirectoryName = activeDirectoryUser.Name;
                }
                if (!string.IsNullOrEmpty(activeDirectoryName))
                {
                    username = activeDirectoryName;
                    logger.TraceFormat("Name for user '{0}' has been founded. Name={1}", user, activeDirectoryName);
                }
                else
                {
                    logger.TraceFormat("Name for user '{0}' has not been founded. Name will have the fallback value of username={0}", user);
                }
            }
            catch (Exception exception)
            {
                // Exceptions are logged at trace level only and never reach the login flow.
                logger.TraceFormat("Name for user '{0}' has exception. Name will have the fallback value of username={0}. Exception={1}", user, exception.Message);
            }

            return username;
        }

        private bool IsUserSessionInProgress()
        {
            // Goes through GetUserData, so a valid Basic header counts as a session in progress
            // only when its hash is already cached.
            return GetUserData() != null;
        }

        private string GetEncodedUserData()
        {
            HttpRequestBase request = GetRequest();
            if (null != request)
            {
                // Only the first Authorization header value is checked; when none is present an
                // empty string is used, so StartsWith is never called on null.
                var values = request.Headers.GetValues("Authorization");
                string authorization = null != values ? values.First() : string.Empty;
                if (authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                {
                    // Removes the 6-character "Basic " prefix, for example "Basic abc=" gives
                    // "abc="; the remainder is still Base64 text.
                    return authorization.Substring(6);
                }
            }

            // An empty result means no Basic credentials; callers test it with IsNullOrWhiteSpace.
            return String.Empty;
        }


        public void DoBasicAuthentication()
        {
            string encodedUserData = GetEncodedUserData();
            if (String.IsNullOrWhiteSpace(encodedUserData) == false)
            {
                logger.TraceFormat("Starting basic authentication...");
                //check if we have some user data already for this user
                var cachedUserData = userDataCache.GetUserData(CryptoUtils.OneWayEncrypt(encodedUserData));
                if (cachedUserData != null)
                {
                    logger.TraceFormat("Request was already authenticated [{0}]", cachedUserData);
                    return;
                }

                string failMsg;

                var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(encodedUserData)).Split(new char[] { ':' }, 2);
                var userData = new { UserName = decoded[0], Password = decoded[1] };
                logger.TraceFormat("Validating user: '{0}'", userData.UserName);

                string user;
                string domain;
                IntPtr accessTokenHandle;
                int win32Error;
                bool result = IsWin32ValidUser(userData.UserName, userData.Password, out accessTokenHandle, out user,
                                              out domain, out failMsg, out win32Error);
                if (result)
                {
                    // Basic-auth users receive no roles here, unlike forms login, which queries
                    // the management server.
                    SetSessionData(new UserData
                    {
                        UserName = user,
                        UserDomain = domain,
                        UserToken = CreateSessionToken(accessTokenHandle),
                        UserRoles = BuiltInRoles.None
                    }, false);
                }
                else
                {
                    // Failure is reported by throwing, carrying the Win32 error code captured in
                    // IsWin32ValidUser.
                    throw new Auth.LoginFailureException(failMsg, win32Error);
                }

                logger.DebugFormat("User '{0}' authentication {1}, [error message: {2}]", userData.UserName, result ? "OK" : "failed", failMsg);
            }
            else
            {
                logger.DebugFormat("Skipping basic authentication....");
            }
        }

        /// <summary>
        /// Read user's logon type from web.config. If reading fails or no value is specified, LOGON32_LOGON_INTERACTIVE
        /// is used as default logon type
        /// </summary>
        /// <returns>User's logon type</returns>
        private Win32.LogonType GetPreferredLogonType(out Win32.LogonProvider logonProvider)
        {
            Win32.LogonType logonType;
            try
            {
                // A missing key yields null and an unknown name makes Enum.Parse throw; both land
                // in the catch, which falls back to an interactive logon with the default
                // provider.
                string logonTypeConfig = ConfigurationManager.AppSettings["LogonType"];
                Win32.LogonType parsedType = (Win32.LogonType)Enum.Parse(typeof(Win32.LogonType), logonTypeConfig);
                switch (parsedType)
                {
                    case Win32.LogonType.Network:
                    case Win32.LogonType.Batch:
                    case Win32.LogonType.Service:
                    case Win32.LogonType.Unlock:
                    case Win32.LogonType.NetworkCleartext:
                        logonProvider = Win32.LogonProvider.Default;
                        logonType = parsedType;
                        break;
                    // NewCredentials is the only logon type paired with the WinNT50 provider.
                    case Win32.LogonType.NewCredentials:
                        logonProvider = Win32.LogonProvider.WinNT50;
                        logonType = Win32.LogonType.NewCredentials;
                        break;
                    // The default branch also catches values that parse but are not listed above.
                    default: // interactive log on type and invalid log on types - set interactive provider and logon type
                        logonProvider = Win32.LogonProvider.Default;
                        logonType = Win32.LogonType.Interactive;
                        break;
                }
            }
            catch (Exception)
            {
                logonProvider = Win32.LogonProvider.Default;
                logonType = Win32.LogonType.Interactive;
            }

            return logonType;
        }

        private bool IsWin32ValidUser(string userName, string password, out IntPtr accessTokenHandle, out string user, out string domain, out string failMsg, out int win32Error)
        {
            failMsg = "";
            user = "";
            domain = "";
            accessTokenHandle = IntPtr.Zero;
            try
            {
                user = StringUtils.GetUserName(userName);
                domain = StringUtils.GetDomain(userName);
                logger.DebugFormat("Win32 validation for user: '{0}', domain: '{1}' starting...", user, domain);

                Win32.LogonProvider logonProvider;
                Win32.LogonType logonType = GetPreferredLogonType(out logonProvider);
                bool result = win32.LogonUser(user, domain, password, logonType, logonProvider, out accessTokenHandle);
                // Read right after LogonUser, before the logging calls that follow could change
                // the thread's last error.
                win32Error = Marshal.GetLastWin32Error();

                logger.DebugFormat("Win32 validation for user: '{0}', domain: '{1}' {2}!", user, domain, result ? "OK" : "failed");
                if (false == result)
                {
                    failMsg = L10n.Login.WrongCredentials;

                    // Every failed credential check waits before returning, which slows repeated
                    // guessing.
                    DelayFailedLoginResponse(user);
                }

                return result;
            }
            catch (Exception exception)
            {
                // An exception is treated as a server or environment problem, not as bad
                // credentials, so the message differs and the error code is 0.
                win32Error = 0;
                logger.Error("Login failed!", exception);
                failMsg = L10n.Login.ManagmentServerNotFound;
                return false;
            }
        }

        private void DelayFailedLoginResponse(string user)
        {
            // Picks a delay from 1000 to 5000 ms inclusive, with 4001 possible values. For example
            // NextInt() = -12345 gives 12345 % 4001 = 342, so the wait is 1342 ms.
            int delayMS = MinDelayMs + Math.Abs(random.NextInt()) % (MaxDelayMs - MinDelayMs + 1);
            logger.DebugFormat("Delaying {0}'s failed login response for {1}ms", user, delayMS);
            if (delayMS > 0)
            {
                logger.TraceFormat("Started {0}ms failed login delay response for {1}", delayMS, user);
                Thread.Sleep(delayMS);
                logger.TraceFormat("Completed {0}ms failed login delay response for {1}", delayMS, user);
            }
        }

        private SessionToken CreateSessionToken(IntPtr accessTokenHandle)
        {
            logger.Trace("Generating session token");
            // Wraps the raw logon handle; the false flag is passed to SessionToken as it stands.
            return new SessionToken(accessTokenHandle, false);
        }

        private bool IsAuthorizedToDoFormsLogin(SessionToken sessionToken, out BuiltInRoles roles, out string failMsg)
        {
            failMsg = "";
            try
            {
                var proxy = CreateProxy(sessionToken);
                PermissionsListInfo permissions = CreateProxy(sessionToken).GetPermissions();
                logger.TraceFormat("Got permission list: {0}", permissions);
                // The role is derived from the permission list; BuiltInRoles.None means the user
                // may not use the web console.
                roles = BuiltInRoleUtils.GetRoleByPermissions(permissions);
                logger.DebugFormat("Got role {0}", roles);
                var result = roles != BuiltInRoles.None;
                if (!result)
                {
                    failMsg = L10n.Login.NoPremissions;
                }

                // Records the login to CEIP with the role and whether the request came through the
                // API path or the console.
                var fields = new Dictionary<string, string> { { "Role", roles.ToString() }, { "Type", GetPrefix(GetRequest()) } };
                proxy.CeipRecord("WebLogin", null, fields);

                return result;
            }
            catch (EndpointNotFoundException exception)
            {
                logger.Error("Login failed!", exception);
                roles = BuiltInRoles.None;
                failMsg = L10n.Login.ManagmentServerNotFound;
                return false;
            }
            catch (SecurityNegotiationException exception)
            {
                logger.Error("Login failed!", exception);
                roles = BuiltInRoles.None;
                failMsg = L10n.Login.WrongCredentials;
                return false;
            }
            catch (Exception exception)
            {
                logger.Error("Login failed!", exception);
                roles = BuiltInRoles.None;
                failMsg = L10n.Login.ManagmentServerNotFound;
                return false;
            }
        }



        private void DoFormAuthentication(string userName, string password, bool rememberUsername)
        {
            logger.Trace("Doing form authentication");
            // Issues the forms-authentication ticket through the wrapper, which is why Logout
            // later calls FormsAuthentication.SignOut.
            formsAuth.SignIn(userName, password, rememberUsername);
        }

        private static string GetPrefix(HttpRequestBase request)
        {
            // Checks the request path first and then the application path; a match anywhere in
            // either, ignoring case, counts. For example "/MirageApi/login" returns Api.
            string[] paths = { request.Path, request.ApplicationPath };
            foreach (var path in paths)
            {
                if (!string.IsNullOrEmpty(path) &&
                    path.IndexOf(Api, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return Api;
                }
            }

            return Web;
        }

        #endregion

        #region Log out


        public void Logout()
        {
            HttpSessionStateBase session = GetSession();
            if (null != session)
            {
                // Clear drops the stored UserData at once; Abandon ends the session after the
                // request.
                session.Clear();
                session.Abandon();
            }

            HttpResponseBase response = GetResponse();
            if (null != response)
            {
                try
                {
                    // Overwrites the session cookie with an empty value dated a week back, so the
                    // browser discards it.
                    var httpCookie = new HttpCookie(sessionCookieName, "")
                                         {
                                             Expires = DateTime.Now.AddDays(-7)
                                         };
                    response.Cookies.Add(httpCookie);
                }
                catch (Exception ex)
                {
                    logger.Warn("Failed to expire session cookie", ex);
                }
            }

            try
            {
                // Uses the static FormsAuthentication API directly rather than the formsAuth
                // wrapper used for sign-in.
                FormsAuthentication.SignOut();
            }
            catch (Exception ex)
            {
                logger.Warn("SignOut failed.", ex);
            }

            //remove cached user entry -> session id or basic authentication
            string header = GetEncodedUserData();
            if (String.IsNullOrWhiteSpace(header) == false)
            {
                userDataCache.RemoveUserData(CryptoUtils.OneWayEncrypt(header));
            }
        }

        public void CloseSession(string sessionId)
        {
            // Removes the forms-login cache entry that SetSessionData added under the session ID.
            userDataCache.RemoveUserData(GetUserDataKey(sessionId));
        }

        #endregion

        #region Cookies

        /// <summary>
        /// Set cookie
        /// </summary>
        /// <param name="httpCookieName">name of the cookie</param>
        /// <param name="cookieKey">string key inside the cookie</param>
        /// <param name="cookieValue"></param>
        /// <param name="remember">keep cookie stored</param>
        /// <param name="isEcrypt">encrypt the value</param>
        public void SetCookie(string httpCookieName, string cookieKey, string cookieValue, bool remember, bool isEcrypt)
        {
            var cookie = new HttpCookie(httpCookieName);

            // When remember is false no value is written and the cookie is dated in the past, so
            // the browser deletes any existing cookie of that name.
            if (remember)
            {
                // An empty key falls back to the cookie name, which GetCookie also does, so both
                // sides use the same key.
                cookieKey = string.IsNullOrEmpty(cookieKey) ? httpCookieName : cookieKey;
                cookie[cookieKey] = isEcrypt ? StringEncryptor.Encrypt(cookieValue) : cookieValue;
                cookie.Expires = DateTime.Now.AddMonths(1);
            }
            else
            {
                cookie.Expires = DateTime.Now.AddDays(-7);
            }

            // Writes to HttpContext.Current directly and does nothing outside a request.
            HttpContext context = HttpContext.Current;
            if (context != null)
            {
                context.Response.Cookies.Add(cookie);
            }
        }

        /// <summary>
        /// Get search value from cookie
        /// </summary>
        /// <param name="httpCookieName">cookie name</param>
        /// <param name="cookieKey">string key inside the cookie</param>
        /// <param name="isEcrypt">decrypt the value</param>
        /// <returns></returns>
        public string GetCookie(string httpCookieName, string cookieKey, bool isEcrypt)
        {
            var cookieValue = string.Empty;

            var request = GetRequest();
            // Always reads the cookie named by WebManagementConstants.UserNameCookie;
            // httpCookieName only serves as the fallback key inside it.
            var uNameCookie = request.Cookies[WebManagementConstants.UserNameCookie];
            cookieKey = string.IsNullOrEmpty(cookieKey) ? httpCookieName : cookieKey;
            if (uNameCookie != null)
            {
                var cookie = uNameCookie[cookieKey];
                // A missing key gives null here; when the cookie itself is absent the result is an
                // empty string.
                cookieValue = isEcrypt ? StringEncryptor.Decrypt(cookie) : cookie;
            }

            return cookieValue;
        }
        #endregion

        #region Properties

        public IWebConfigSettingsService WebConfigSettingsService
        {
            get { return webConfigSettingsService; }
        }

        public IUserPreferenceService UserPreferenceService
        {
            get { return userPreferenceService; }
        }

        public IOsFlowUtils OsFlowUtil
        {
            get { return osFlowUtils; }
        }

        #endregion

        #region UI

        /// <summary>
        /// Supplies random numbers from the cryptographic provider for the failed-login delay.
        /// </summary>
        internal class RNGCryptoRandom : IDisposable
        {
            private readonly RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider();

            public int NextInt()
            {
                var randomBytes = new byte[4];
                rngCsp.GetBytes(randomBytes);
                // Turns 4 random bytes into an Int32, which can be negative; the caller applies
                // Math.Abs and a modulo.
                return BitConverter.ToInt32(randomBytes, 0);
            }

            public void Dispose()
            {
                rngCsp.Dispose();
            }
        }


        #endregion

        #region Constants

        /// <summary>
        /// The single shared instance, created with the type's static initialization.
        /// </summary>
        public static readonly RealWebEnv Instance = new RealWebEnv();
        /// <summary>
        /// Instance field, so it is created as part of the constructor call that Instance triggers.
        /// </summary>
        private readonly RNGCryptoRandom random = new RNGCryptoRandom();
        /// <summary>
        /// Set by the constructor from configuration and read by GetUserData and Logout.
        /// </summary>
        public static string sessionCookieName;

        private const int MaxDelayMs = 5000;
        private const int MinDelayMs = 1000;
        private const string Web = "WebConsole";
        /// <summary>
        /// Matched as a substring of the request paths in GetPrefix and also sent as the login type
        /// in the CEIP record.
        /// </summary>
        private const string Api = "/mirageapi/";
        private const string DefaultSessionCookieName = "ASP.NET_SessionId";
        /// <summary>
        /// Used both as the session item key and as the suffix of the cache key built by
        /// GetUserDataKey.
        /// </summary>
        private const string UserDataKey = "UserData";

        #endregion

        public string GetHostName()
        {
            return hostName;
        }

        public string GetDomainName()
        {
            return domainName;
        }


    }
}
