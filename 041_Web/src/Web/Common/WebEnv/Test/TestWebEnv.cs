/*
 * Stands in for the web environment in tests: one shared instance whose members return whatever
 * the static properties of TestWebEnvParameters hold at call time. Tests assign those properties
 * first. Cookies, session data and login results then round-trip through the same static fields.
 * Several members throw NotImplementedException, so a test that reaches them fails.
 */
using System;
using Ralsalia.Common.Win32Interop;
using System.Web;
using Web.Common.Proxy;

namespace Web.Common.WebEnv.Test
{
    public class TestWebEnv : IWebEnv
    {
        /// <summary>
        /// The constructor is private, so this field is the only instance.
        /// </summary>
        public static readonly TestWebEnv Instance = new TestWebEnv();

        private TestWebEnv()
        {
        }

        /// <summary>
        /// The token is ignored, and both overloads return the same proxy object.
        /// </summary>
        public IWebProxy CreateProxy(SessionToken token)
        {
            return TestWebEnvParameters.IWebProxyProp;
        }

        public IWebProxy CreateProxy()
        {
            return TestWebEnvParameters.IWebProxyProp;
        }

        public IWebRvmProxy CreateWebRvmProxy()
        {
            return TestWebEnvParameters.IwebRvmProxyProp;
        }

        public IWebRvmProxy CreateWebRvmProxy(SessionToken token)
        {
            return TestWebEnvParameters.IwebRvmProxyProp;
        }

        public IWebRvmPublicProxy CreateWebRvmPublicProxy()
        {
            return TestWebEnvParameters.IwebRvmPublicProxyProp;
        }

        /// <summary>
        /// Uses the dictionary indexer, so a section name that was never added throws
        /// KeyNotFoundException.
        /// </summary>
        public object GetConfigurationManagerSection(string sectionName)
        {
            return TestWebEnvParameters.ConfigManagerSections[sectionName];
        }

        public IUserPreferenceService UserPreferenceService
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public object GetGlobalResourceObject(string classKey, string resourceKey)
        {
            // Keys join the class and resource key with an underscore, so ("Errors", "Title")
            // looks up "Errors_Title". A missing key returns null instead of throwing.
            if (!TestWebEnvParameters.GlobalResourceValues.ContainsKey(classKey + "_" + resourceKey))
            {
                return null;
            }
            return TestWebEnvParameters.GlobalResourceValues[classKey + "_" + resourceKey];
        }

        public HttpRequestBase GetRequest()
        {
            return TestWebEnvParameters.HttpRequestBaseProp;
        }

        public HttpResponseBase GetResponse()
        {
            return TestWebEnvParameters.HttpResponseBaseProp;
        }

        public HttpSessionStateBase GetSession()
        {
            return TestWebEnvParameters.HttpSessionStateBaseProp;
        }

        public HttpApplicationStateBase GetApplication()
        {
            throw new NotImplementedException();
        }

        public IUserData GetSessionData()
        {
            return TestWebEnvParameters.UserDataProp;
        }

        /// <summary>
        /// Credentials are ignored; the result is LoginProp, and failMsg is always empty.
        /// </summary>
        public bool Login(string userName, string password, bool rememberUsername, out string failMsg)
        {
            failMsg = string.Empty;
            return TestWebEnvParameters.LoginProp;
        }

        public bool Login(string userNameAndDomain, string password, bool rememberUsername, bool checkSessionInProgress, out string failMsg)
        {
            failMsg = string.Empty;
            return TestWebEnvParameters.LoginProp;
        }

        public void Logout()
        {
        }

        public void CloseSession(string sessionId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Cookies are stored by cookieKey alone, and the cookie name, remember flag and encryption
        /// flag are ignored. The same key under two cookie names therefore shares one value.
        /// CookieProp must be assigned before use.
        /// </summary>
        public void SetCookie(string httpCookieName, string cookieKey, string cookieValue, bool remember, bool isEcrypt)
        {
            if (TestWebEnvParameters.CookieProp.ContainsKey(cookieKey))
            {
                TestWebEnvParameters.CookieProp[cookieKey] = cookieValue;
            }
            else
            {
                TestWebEnvParameters.CookieProp.Add(cookieKey, cookieValue);
            }
        }

        public string GetCookie(string httpCookieName, string cookieKey, bool isEcrypt)
        {
            // Unlike GetGlobalResourceObject, a key that was never set throws
            // KeyNotFoundException.
            return TestWebEnvParameters.CookieProp[cookieKey];
        }

        public IWebConfigSettingsService WebConfigSettingsService
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public Ralsalia.Common.IOsFlowUtils OsFlowUtil
        {
            get 
            {
                throw new NotImplementedException();
            }
        }


        public string GetHostName()
        {
            return "localhost";
        }

        public string GetDomainName()
        {
            throw new NotImplementedException();
        }

        public void DoBasicAuthentication()
        {
            throw new NotImplementedException();
        }
       
        /// <summary>
        /// Writing UserDataProp means the next GetSessionData returns this object; formAuth is
        /// ignored.
        /// </summary>
        public void SetSessionData(IUserData userData, bool formAuth)
        {
            TestWebEnvParameters.UserDataProp = userData;
        }
    }
}
