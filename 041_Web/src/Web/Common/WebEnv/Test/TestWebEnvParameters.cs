/*
 * Static, settable holders for what TestWebEnv returns: proxies, request, response and session
 * objects, user data, the login result, config sections, resources and cookies. Because they are
 * static, values stay set across tests in one process until reassigned. The dictionaries are null
 * until a test creates them.
 */
using System.Collections.Generic;
using System.Web;
using Web.Common.Proxy;

namespace Web.Common.WebEnv.Test
{
    public class TestWebEnvParameters
    {
        public static Dictionary<string, object> ConfigManagerSections { get; set; }
        public static Dictionary<string, object> GlobalResourceValues { get; set; }
        public static bool LoginProp { get; set; }
        public static bool ValidateUserProp { get; set; }
        public static IWebProxy IWebProxyProp { get; set; }
        public static IWebRvmProxy IwebRvmProxyProp { get; set; }
        public static IWebRvmPublicProxy IwebRvmPublicProxyProp { get; set; }
        public static HttpRequestBase HttpRequestBaseProp { get; set; }
        public static HttpResponseBase HttpResponseBaseProp { get; set; }
        public static HttpSessionStateBase HttpSessionStateBaseProp { get; set; }
        public static IUserData UserDataProp { get; set; }
        public static Dictionary<string, string> CookieProp { get; set; }
        public static HttpContextBase HttpContextBaseProp { get; set; }
    }
}
