using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Web;
using System.Web.Caching;
using System.Web.Mvc;
using System.Web.Routing;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Management.Common;
using Ralsalia.Web.CvdExplorer;
using Ralsalia.Web.CvdExplorer.Controllers;

namespace Ralsalia.WebAccess.Tests
{
    /// <summary>
    /// The web environment the controllers see in a test: a recording explorer API, a Win32 whose
    /// LogonUser accepts one password, resources from a dictionary, and one request's
    /// HttpContext (session, cookies, response) for the controllers.
    /// </summary>
    public class FakeWeb : IWebEnvironmentProvider
    {
        public readonly FakeApi Api = new FakeApi();
        public readonly FakeHttpContext Http = new FakeHttpContext();
        public readonly List<string> Calls = new List<string>();
        public readonly Dictionary<string, string> Resources = new Dictionary<string, string>();
        public string ValidPassword = "secret";
        public long MaxFileSize = 1000;

        public FakeWeb()
        {
            WebEnvironment.SetProvider(this);
        }

        /// <summary>
        /// Signs joe in through the login page (of the admin site when admin); what the sign-in
        /// called is then cleared, and the next request carries the session it left.
        /// </summary>
        public SessionToken SignIn(bool admin)
        {
            Http.ApplicationPath = admin ? "/AdminExplorer" : "/";
            Controller(new LoginController()).Login(@"DOMAIN\joe", ValidPassword, null, null);
            Calls.Clear();
            Api.Calls.Clear();
            Api.Disposed = 0;
            return (SessionToken)Http.SessionValues["AccessToken"];
        }

        public T Controller<T>(T controller) where T : Controller
        {
            var routes = new RouteCollection();
            MvcApplication.RegisterRoutes(routes);
            var requestContext = new RequestContext(Http, new RouteData());
            controller.ControllerContext = new ControllerContext(requestContext, controller);
            controller.Url = new UrlHelper(requestContext, routes);
            return controller;
        }

        public IUnifiedExplorerApiProxy CreateExplorerApiProxy(SessionToken sessionToken) { Calls.Add("CreateProxy"); return Api; }
        public IBaseController CreateBaseController() { return null; }
        public string GetMimeType(string path) { return "binary/octet-stream"; }
        public IWin32 Win32 { get { return (IWin32)new Win32Fake(this).GetTransparentProxy(); } }
        /// <summary>What the host keeps of a forms login: the session's access id, token and user, and the access id cookie the browser sends back.</summary>
        public void FormsLogin(string userName, SessionToken sessionToken, bool adminMode)
        {
            Calls.Add("FormsLogin " + userName + " " + adminMode);
            Http.SessionValues["AccessId"] = "id1";
            Http.SessionValues["AccessToken"] = sessionToken;
            Http.SessionValues["WebUsername"] = userName;
            Http.RequestCookies.Add(new HttpCookie("AccessId", "id1"));
        }
        public void FormsLogout(bool redirectToLoginPage) { Calls.Add("FormsLogout"); }
        public void AddResponseHeader(string key, string value) { }
        public long GetMaxFileSizeConfig() { return MaxFileSize; }
        public void UpdateStoredUser(string userName) { Calls.Add("UpdateStoredUser " + userName); }
        public object GetGlobalResourceObject(string classKey, string resourceKey)
        {
            string value;
            return Resources.TryGetValue(classKey + "." + resourceKey, out value) ? value : null;
        }
        public object GetGlobalResourceObject(string classKey, string resourceKey, CultureInfo culture) { return null; }
        public object GetApplicationCacheValue(string key) { return null; }
        public void SetApplicationCacheValue(string key, object value) { }
        public Cache GetCacheObject() { return null; }
        public string GetAuthCookieUserName() { return string.Empty; }
        public void SetAuthCookie(string userName, bool deleteCookie) { Calls.Add("SetAuthCookie " + userName + " " + deleteCookie); }

        /// <summary>IWin32 with LogonUser (checking the password) and GetLastWin32Error only.</summary>
        private class Win32Fake : RealProxy
        {
            private readonly FakeWeb web;

            public Win32Fake(FakeWeb web) : base(typeof(IWin32)) { this.web = web; }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                if (call.MethodName == "LogonUser")
                {
                    var args = call.Args;
                    web.Calls.Add("LogonUser " + args[0] + " " + args[1] + " " + args[2]);
                    bool ok = (string)args[2] == web.ValidPassword;
                    args[5] = ok ? new IntPtr(123456) : IntPtr.Zero;
                    return new ReturnMessage(ok, args, args.Length, call.LogicalCallContext, call);
                }
                return new ReturnMessage(1326, null, 0, call.LogicalCallContext, call);
            }
        }
    }

    /// <summary>The explorer API as the controllers reach it: records each call, answers with the set values.</summary>
    public class FakeApi : IUnifiedExplorerApiProxy
    {
        public readonly List<string> Calls = new List<string>();
        public IList<ExplorerCvdInfo> Cvds = new List<ExplorerCvdInfo>();
        public FullCvdInfo Archives;
        public DirectoryContents Contents;
        public ManagementFileInfo FileInfo;
        public Exception Failure;
        public int Disposed;

        private T Answer<T>(string call, T value)
        {
            Calls.Add(call);
            if (Failure != null)
            {
                throw Failure;
            }
            return value;
        }

        public void Login() { Answer("Login", 0); }
        public void Logout() { Answer("Logout", 0); }
        public IList<ExplorerCvdInfo> GetCvds(string searchString) { return Answer("GetCvds " + searchString, Cvds); }
        public FullCvdInfo GetCvdArchives(PvdId pvdId) { return Answer("GetCvdArchives " + pvdId.Id, Archives); }
        public DirectoryContents ListDirectoryContents(PvdId pvdId, ImageVersion version, string path) { return Answer("List " + pvdId.Id + " " + version + " " + path, Contents); }
        public ManagementFileInfo GetFileInfo(PvdId pvdId, ImageVersion version, string path) { return Answer("GetFileInfo " + path, FileInfo); }
        public bool CheckEFS(PvdId pvdId, ImageVersion version, string[] path) { return Answer("CheckEFS " + string.Join(",", path), true); }
        public Stream DownloadFile(PvdId pvdId, ImageVersion version, string path) { return Answer("DownloadFile " + version + " " + path, new MemoryStream(new byte[] { 1, 2, 3 })); }
        public Stream DownloadFiles(PvdId pvdId, ImageVersion version, string[] path) { return Answer("DownloadFiles " + string.Join(",", path), new MemoryStream(new byte[] { 4 })); }
        public void Dispose() { Disposed++; }
    }

    public class FakeHttpContext : HttpContextBase
    {
        public readonly Dictionary<string, object> SessionValues = new Dictionary<string, object>();
        public readonly HttpCookieCollection RequestCookies = new HttpCookieCollection();
        public bool Authenticated;
        public string ApplicationPath = "/";
        private readonly FakeResponse response = new FakeResponse();

        public override HttpRequestBase Request { get { return new FakeRequest(this); } }
        public override HttpResponseBase Response { get { return response; } }
        public override HttpSessionStateBase Session { get { return new FakeSession(SessionValues); } }
        public override System.Collections.IDictionary Items { get; } = new System.Collections.Hashtable();

        private class FakeRequest : HttpRequestBase
        {
            private readonly FakeHttpContext context;
            public FakeRequest(FakeHttpContext context) { this.context = context; }
            public override string ApplicationPath { get { return context.ApplicationPath; } }
            public override HttpCookieCollection Cookies { get { return context.RequestCookies; } }
            public override bool IsAuthenticated { get { return context.Authenticated; } }
            public override System.Collections.Specialized.NameValueCollection ServerVariables { get; } = new System.Collections.Specialized.NameValueCollection();
        }

        private class FakeSession : HttpSessionStateBase
        {
            private readonly Dictionary<string, object> values;
            public FakeSession(Dictionary<string, object> values) { this.values = values; }
            public override object this[string name]
            {
                get { object value; return values.TryGetValue(name, out value) ? value : null; }
                set { values[name] = value; }
            }
        }
    }

    public class FakeResponse : HttpResponseBase
    {
        public readonly MemoryStream Body = new MemoryStream();
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
        public override int StatusCode { get; set; }
        public override string ContentType { get; set; }
        public override bool BufferOutput { get; set; }
        public override Stream OutputStream { get { return Body; } }
        public override string ApplyAppPathModifier(string virtualPath) { return virtualPath; }
        public override void AddHeader(string name, string value) { Headers[name] = value; }
    }
}
