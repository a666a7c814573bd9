using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Web.CvdExplorer.Controllers;
using Ralsalia.Web.CvdExplorer.ViewModels;
using Xunit;

namespace Ralsalia.WebAccess.Tests
{
    public class ProxyAndModelTests
    {
        /// <summary>The management server's API: records which operation each call reached.</summary>
        private class RecordingApi : RealProxy
        {
            public readonly List<string> Calls = new List<string>();

            public RecordingApi() : base(typeof(IExplorerApiProxy)) { }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                Calls.Add(call.MethodName);
                var type = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType;
                var value = type.IsValueType && type != typeof(void) ? System.Activator.CreateInstance(type) : null;
                return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
            }
        }

        private static List<string> CallsOf(bool admin)
        {
            var api = new RecordingApi();
            var proxy = new UnifiedExplorerApiProxy((IExplorerApiProxy)api.GetTransparentProxy(), admin, "joe");
            var cvd = new PvdId(7);
            proxy.Login();
            proxy.GetCvds("bob");
            proxy.GetCvdArchives(cvd);
            proxy.ListDirectoryContents(cvd, null, "");
            proxy.GetFileInfo(cvd, null, "a");
            proxy.DownloadFile(cvd, null, "a");
            proxy.DownloadFiles(cvd, null, new[] { "a" });
            proxy.CheckEFS(cvd, null, new[] { "a" });
            proxy.Dispose();
            return api.Calls;
        }

        [Fact]
        public void AdminModeReachesTheAdminOperations()
        {
            Assert.Equal(new[] { "AdminLogin", "GetAllCvds", "AdminGetCvdArchives", "AdminListDirectoryContents", "AdminGetFileInfo", "AdminDownloadFile", "AdminDownloadFiles", "AdminCheckEFS", "Dispose" }, CallsOf(true));
        }

        [Fact]
        public void UserModeReachesTheUserOperations()
        {
            Assert.Equal(new[] { "Login", "GetUserCvds", "GetCvdArchives", "ListDirectoryContents", "GetFileInfo", "DownloadFile", "DownloadFiles", "CheckEFS", "Dispose" }, CallsOf(false));
        }

        [Fact]
        public void FilePathsSurviveTheirUrlForm()
        {
            var path = @"C:\a+b#c%d&e.txt";
            var url = PathUtils.FilePathToURL(null, path);

            Assert.Equal("C((Semi))/a((Pl))b((Num))c((Per))d((Amp))e((Dot))txt", url);
            Assert.Equal(path, PathUtils.URLToFilePath(null, url));
        }

        [Fact]
        public void FaultCodesAreLocalizedWithTheirParameters()
        {
            var web = new FakeWeb();
            web.Resources["Error.Major_20104"] = "Download failed.";
            web.Resources["Error.Minor_20108"] = "{0} is missing.";
            var fault = new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(ServerEventMajorCode.DOWNLOAD_FILE_FAILED, ServerEventMinorCode.PATH_NOT_FOUND, "a.txt"));

            var model = new FaultExceptionPresentationModel(fault);

            Assert.Equal("Download failed.", model.MajorCodeString);
            Assert.Equal("a.txt is missing.", model.MinorCodeString);
            Assert.True(model.ShowHomepageLink);
        }
    }
}
