using System.ServiceModel;
using System.Web.Mvc;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common;
using Ralsalia.Web.CvdExplorer.Controllers;
using Ralsalia.Web.CvdExplorer.ViewModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralsalia.WebAccess.Tests
{
    public class LoginTests
    {
        private readonly FakeWeb web = new FakeWeb();

        private ActionResult Login(string password, string returnUrl = null)
        {
            return web.Controller(new LoginController()).Login(@"DOMAIN\joe", password, "true", returnUrl);
        }

        [Fact]
        public void ValidCredentialsLogIntoTheApiAndOpenTheCvdList()
        {
            web.ValidPassword = "p@ss!";

            var result = (RedirectResult)Login("p%40ss!");

            Assert.Equal("/", result.Url);
            Assert.Contains(@"LogonUser joe DOMAIN p@ss!", web.Calls);
            Assert.Equal(new[] { "Login" }, web.Api.Calls);
            Assert.Equal(1, web.Api.Disposed);
            Assert.Contains(@"FormsLogin DOMAIN\joe False", web.Calls);
            Assert.Contains(@"SetAuthCookie DOMAIN\joe False", web.Calls);
        }

        [Fact]
        public void WrongPasswordShowsTheFailedLoginPage()
        {
            var result = (ViewResult)Login("wrong");

            Assert.Equal(MVC.Login.Views.Login, result.ViewName);
            Assert.True(((LoginPresentationModel)result.ViewData.Model).IsFailed);
            Assert.Contains("FormsLogout", web.Calls);
            Assert.Empty(web.Api.Calls);
        }

        [Fact]
        public void ApiRefusingTheLoginFailsIt()
        {
            web.Api.Failure = new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(ServerEventMajorCode.AUTHENTICATION_FAILED, ServerEventMinorCode.NONE));

            var result = (ViewResult)Login("secret");

            Assert.True(((LoginPresentationModel)result.ViewData.Model).IsFailed);
            Assert.DoesNotContain(web.Calls, c => c.StartsWith("FormsLogin"));
        }

        [Fact]
        public void ReturnUrlIsFollowedOnlyWithinTheSite()
        {
            Assert.Equal("/Archives/5", ((RedirectResult)Login("secret", "/Archives/5")).Url);
            Assert.Equal("/", ((RedirectResult)Login("secret", "https://elsewhere.example/")).Url);
        }

        [Fact]
        public void LogoutSignsOutAndGoesToTheLoginAddress()
        {
            var result = (RedirectResult)web.Controller(new LoginController()).Logout();

            Assert.Equal("/Login", result.Url);
            Assert.Contains("FormsLogout", web.Calls);
        }
    }
}
