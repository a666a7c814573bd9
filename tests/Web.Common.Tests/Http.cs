using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace Web.Common.Tests
{
    /// <summary>
    /// One request as ASP.NET hands it to the web environment: its headers (Authorization, Cookie)
    /// and whatever the response writes.
    /// </summary>
    public class TestRequest : HttpWorkerRequest
    {
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
        private readonly string path;

        public TestRequest(string path = "/webconsole/login")
        {
            this.path = path;
        }

        /// <summary>
        /// The application's folder and virtual root, as Mono's ASP.NET host sets them for its
        /// application domain; the application's Web.config is then read from that folder.
        /// </summary>
        static TestRequest()
        {
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
        }

        /// <summary>Makes this request the current one.</summary>
        public HttpContext Begin()
        {
            return HttpContext.Current = new HttpContext(this);
        }

        public override string GetKnownRequestHeader(int index)
        {
            string value;
            return Headers.TryGetValue(GetKnownRequestHeaderName(index), out value) ? value : null;
        }

        public override string GetUriPath() { return path; }
        public override string GetQueryString() { return string.Empty; }
        public override string GetRawUrl() { return path; }
        public override string GetHttpVerbName() { return "GET"; }
        public override string GetHttpVersion() { return "HTTP/1.1"; }
        public override string GetRemoteAddress() { return "127.0.0.1"; }
        public override int GetRemotePort() { return 50000; }
        public override string GetLocalAddress() { return "127.0.0.1"; }
        public override int GetLocalPort() { return 80; }
        public override string GetAppPath() { return "/"; }
        public override string GetFilePath() { return path; }
        public override string GetAppPathTranslated() { return AppDomain.CurrentDomain.BaseDirectory; }
        public override string MapPath(string virtualPath) { return Path.Combine(GetAppPathTranslated(), virtualPath.TrimStart('/')); }
        public override void SendStatus(int statusCode, string statusDescription) { }
        public override void SendKnownResponseHeader(int index, string value) { }
        public override void SendUnknownResponseHeader(string name, string value) { }
        public override void SendResponseFromMemory(byte[] data, int length) { }
        public override void SendResponseFromFile(string filename, long offset, long length) { }
        public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() { }
    }
}
