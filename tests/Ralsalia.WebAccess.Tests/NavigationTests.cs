using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.UI;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Web.CvdExplorer.Controllers;
using Ralsalia.Web.CvdExplorer.ViewModels;
using Xunit;

namespace Ralsalia.WebAccess.Tests
{
    public class NavigationTests
    {
        private readonly FakeWeb web = new FakeWeb();
        private readonly NavigationController controller;

        public NavigationTests()
        {
            controller = web.Controller(new NavigationController());
        }

        private static IList<ShortCvdInfo> Cvds(int count)
        {
            var cvds = new List<ShortCvdInfo>();
            for (int i = 0; i < count; i++)
            {
                cvds.Add(new ShortCvdInfo { Id = 7 + i, Name = "cvd" + i });
            }
            return cvds;
        }

        private void SetContents()
        {
            web.Api.Contents = new DirectoryContents
            {
                Cvd = new ShortCvdInfo { Id = 7, Name = "Office PC" },
                Directories = new List<ManagementDirectoryInfo>(),
                Files = new List<ManagementFileInfo>(),
                TimeZoneId = "UTC",
                AllCvds = Cvds(2)
            };
        }

        private static T Model<T>(ActionResult result)
        {
            return (T)((ViewResult)result).ViewData.Model;
        }

        /// <summary>
        /// The List page's main content for the model, as the page writes it into its master page
        /// on a request to the application at the site root.
        /// </summary>
        private string RenderListPage(CvdPresentationModel model)
        {
            var page = new ASP.views_navigation_list_aspx();
            var writer = new StringWriter();
            var viewData = new ViewDataDictionary<CvdPresentationModel>(model);
            page.ViewContext = new ViewContext(controller.ControllerContext, new WebFormView(controller.ControllerContext, "~/Views/Navigation/List.aspx"), viewData, new TempDataDictionary(), writer);
            page.ViewData = viewData;
            page.InitHelpers();
            var context = new HttpContext(new SimpleWorkerRequest("/", AppDomain.CurrentDomain.BaseDirectory, "List/7", "", writer));
            typeof(Page).GetMethod("SetContext", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { context });
            typeof(ASP.views_navigation_list_aspx).GetMethod("__Rendermain", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { new HtmlTextWriter(writer), null });
            return writer.ToString();
        }

        [Fact]
        public void UserWithOneCvdGoesStraightToItsRoot()
        {
            web.SignIn(false);
            web.Api.Cvds.Add(new ExplorerCvdInfo(7, "Office PC", null, 10, false));

            var result = (RedirectResult)controller.ListCvds(null, "ignored");

            Assert.Equal("/List/7", result.Url);
            Assert.Equal(new[] { "GetCvds ignored" }, web.Api.Calls);
        }

        [Fact]
        public void UserWithSeveralCvdsGetsTheirList()
        {
            web.SignIn(false);
            web.Api.Cvds.Add(new ExplorerCvdInfo(7, "Office PC", null, 10, false));
            web.Api.Cvds.Add(new ExplorerCvdInfo(8, "Laptop", null, 10, true));

            var model = Model<CvdListPresentationModel>(controller.ListCvds(null, null));

            Assert.True(model.ShowCvdList);
            Assert.Equal(2, model.CvdList.Count);
            Assert.Equal(@"DOMAIN\joe", model.UserName);
        }

        [Fact]
        public void AdminSearchesFirstAndTheSearchIsRemembered()
        {
            var token = web.SignIn(true);

            Assert.False(Model<CvdListPresentationModel>(controller.ListCvds(null, null)).ShowCvdList);
            Assert.Empty(web.Api.Calls);

            controller.ListCvds("userName", "bob");
            var model = Model<CvdListPresentationModel>(controller.ListCvds(null, null));

            Assert.Equal("bob", token.LastSearchString);
            Assert.Equal("bob", model.SearchString);
            Assert.Equal(new[] { "GetCvds bob", "GetCvds bob" }, web.Api.Calls);
        }

        [Fact]
        public void ArchivesOfACvdAreListed()
        {
            web.SignIn(false);
            web.Api.Archives = new FullCvdInfo
            {
                Cvd = new ShortCvdInfo { Id = 7, Name = "Office PC" },
                TimeZoneId = "UTC",
                Archives = new List<ExtendedArchiveInfo> { new ExtendedArchiveInfo { MachineVersion = new ImageVersion(3, 12) } },
                AllCvds = Cvds(1)
            };

            var model = Model<CvdArchiveListPresentationModel>(controller.ListCvdArchives(7));

            Assert.Equal(new[] { "GetCvdArchives 7" }, web.Api.Calls);
            Assert.Equal(7, model.CvdId);
            Assert.Equal("Office PC", model.CvdName);
            Assert.Single(model.Archives);
            Assert.False(model.HasMoreCvds);
        }

        [Fact]
        public void FolderPathIsDecodedForTheServerAndSplitIntoCrumbs()
        {
            web.SignIn(false);
            SetContents();

            var model = Model<CvdPresentationModel>(controller.List(7, "C((Semi))/Users((Dot))old/"));

            Assert.Equal(new[] { @"List 7  C:\Users.old" }, web.Api.Calls);
            Assert.Equal("C((Semi))/Users((Dot))old", model.Path);
            Assert.Equal(new[] { "C:", "Users.old" }, new[] { model.PathElements[0].Name, model.PathElements[1].Name });
            Assert.Equal(new[] { "C((Semi))", "C((Semi))/Users((Dot))old" }, new[] { model.PathElements[0].URL, model.PathElements[1].URL });
            Assert.Null(model.ArchiveVersion);
            Assert.True(model.HasMoreCvds);
        }

        [Fact]
        public void ArchiveFolderIsListedAtItsVersion()
        {
            web.SignIn(false);
            SetContents();

            var model = Model<CvdPresentationModel>(controller.ArchiveList(7, "3.12", ""));

            Assert.Equal(new[] { "List 7 3.12 " }, web.Api.Calls);
            Assert.Equal(new ImageVersion(3, 12), model.ArchiveVersion);
            Assert.Empty(model.PathElements);
        }

        [Fact]
        public void FolderPageAtTheSiteRootLinksToTheSnapshotsAndItsClockImageUnderTheRoot()
        {
            web.SignIn(false);
            SetContents();

            var html = RenderListPage(Model<CvdPresentationModel>(controller.List(7, "")));

            Assert.Contains("<a href=\"/Archives/7\">", html);
            Assert.Contains("<img src=\"/Content/Img/time.png\"", html);
        }

        [Fact]
        public void DownloadStreamsTheFileAndClosesTheApiAfterWriting()
        {
            web.SignIn(false);
            web.Api.FileInfo = new ManagementFileInfo { Name = "a.txt", Size = 3 };

            var result = (NonBufferredFileStreamResult)controller.Download(7, "/C((Semi))/a((Dot))txt");

            Assert.Equal(new[] { @"GetFileInfo C:\a.txt", @"DownloadFile  C:\a.txt" }, web.Api.Calls);
            Assert.Equal("a.txt", result.FileDownloadName);
            Assert.Equal(0, web.Api.Disposed);
            result.ExecuteResult(controller.ControllerContext);
            var response = (FakeResponse)controller.HttpContext.Response;
            Assert.Equal(new byte[] { 1, 2, 3 }, response.Body.ToArray());
            Assert.Equal("3", response.Headers["Content-Length"]);
            Assert.Equal(1, web.Api.Disposed);
        }

        [Fact]
        public void FileLargerThanTheApiCarriesIsRefused()
        {
            web.SignIn(false);
            web.MaxFileSize = 2;
            web.Api.FileInfo = new ManagementFileInfo { Name = "a.txt", Size = 3 };

            var model = Model<FaultExceptionPresentationModel>(controller.ArchiveDownload(7, "3.12", "a((Dot))txt"));

            Assert.Equal(ServerEventMinorCode.FILE_TOO_BIG, model.Exception.Detail.MinorCode);
            Assert.Equal(new[] { "GetFileInfo a.txt" }, web.Api.Calls);
            Assert.Equal(1, web.Api.Disposed);
        }

        [Fact]
        public void BatchDownloadTakesTheCheckedPathsAndNamesTheZipAfterTheFolder()
        {
            web.SignIn(false);

            var result = (NonBufferredFileStreamResult)controller.BatchDownload(7, new[] { "C((Semi))%2fUsers%2fa((Dot))txt", "C((Semi))%2fUsers%2fdocs" }, "Users");

            Assert.Equal(new[] { @"DownloadFiles C:\Users\a.txt,C:\Users\docs" }, web.Api.Calls);
            Assert.Equal("Users.zip", result.FileDownloadName);
        }

        [Fact]
        public void ServerFaultIsShownOnTheFaultPage()
        {
            web.SignIn(true);
            web.Api.Failure = new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(ServerEventMajorCode.LIST_DIRECTORY_CONTENTS_FAILED, ServerEventMinorCode.PATH_NOT_FOUND));

            var result = (ViewResult)controller.List(7, "x");

            Assert.Equal(MVC.Shared.Views.FaultException, result.ViewName);
            Assert.True(((FaultExceptionPresentationModel)result.ViewData.Model).AdminMode);
        }

        [Fact]
        public void OtherFailureIsShownOnTheErrorPage()
        {
            web.SignIn(false);
            web.Api.Failure = new TimeoutException("no server");

            var model = Model<WebAppErrorPresentationModel>(controller.ListCvdArchives(7));

            Assert.Same(web.Api.Failure, model.Exception);
        }

        [Fact]
        public void SessionWhoseAccessCookieDiffersReachesNoCvd()
        {
            web.SignIn(false);
            web.Http.RequestCookies["AccessId"].Value = "stolen";

            var model = Model<FaultExceptionPresentationModel>(controller.ListCvds(null, null));

            Assert.Equal(ServerEventMajorCode.GENERAL_ERROR, model.Exception.Detail.MajorCode);
            Assert.DoesNotContain("CreateProxy", web.Calls);
        }

        [Fact]
        public void UnknownAddressShowsTheLoginPageToAnonymousUsersAnd404ToOthers()
        {
            Assert.Equal(MVC.Login.Views.Login, ((ViewResult)controller.PageNotFound()).ViewName);

            web.Http.Authenticated = true;
            Assert.Equal(MVC.Shared.Views.WebAppError, ((ViewResult)controller.PageNotFound()).ViewName);
            Assert.Equal(404, controller.HttpContext.Response.StatusCode);
        }
    }
}
