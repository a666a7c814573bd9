using System;
using System.Security.Principal;
using System.Web;
using Ralsalia.Common.Win32Interop;
using Web.Common.Auth;
using Web.Common.WebEnv;
using Xunit;

namespace Web.Common.Tests
{
    /// <summary>
    /// What the web environment does for the signed-in user: settings from Web.config and the
    /// management server, and the RVM proxy.
    /// </summary>
    public class SignedInUserTests : IDisposable
    {
        static SignedInUserTests()
        {
            UserDataCache.Init(TimeSpan.FromMinutes(20));
        }

        public void Dispose()
        {
            UserDataCache.GetInstance().Clear();
            HttpContext.Current = null;
        }

        /// <summary>A request of a user signed in through the session cookie.</summary>
        private static void SignedInRequest()
        {
            var request = new TestRequest();
            request.Headers["Cookie"] = "ASP.NET_SessionId=s2";
            request.Begin();
            var user = new UserData { UserName = "bob", UserToken = new SessionToken(WindowsIdentity.GetCurrent().Token) };
            UserDataCache.GetInstance().AddUserData(RealWebEnv.GetUserDataKey("s2"), user);
        }

        [Fact]
        public void OnlyRememberedPreferencesAreAskedOfTheServer()
        {
            SignedInRequest();
            using (var service = new AdminService())
            {
                service.Values["last_ssp_layergoup"] = "5";
                var preferences = RealWebEnv.Instance.UserPreferenceService;
                Assert.Equal("5", preferences.GetUserPreferenceParam("last_ssp_layergoup", 0));
                Assert.Equal("0", preferences.GetUserPreferenceParam("last_layergroup", 0));
                Assert.Equal(new[] { "last_ssp_layergoup" }, service.Keys);
            }
        }

        [Fact]
        public void RvmProxyCallsTheRvmServiceForTheSignedInUser()
        {
            SignedInRequest();
            using (var service = new AdminService())
            using (var rvm = RealWebEnv.Instance.CreateWebRvmProxy())
            {
                service.Values["ou"] = "OU=Rvm";
                Assert.Equal("OU=Rvm", rvm.GetOu());
            }
        }

        [Fact]
        public void ManagementSettingFallsBackToItsDefaultWithoutASignedInUser()
        {
            new TestRequest().Begin();
            var settings = RealWebEnv.Instance.WebConfigSettingsService;
            Assert.Equal("30", settings.GetManagementConfigParam("WaitForTaskDoneSeconds", 30));

            SignedInRequest();
            using (var service = new AdminService())
            {
                service.Values["WaitForTaskDoneSeconds"] = "45";
                Assert.Equal("45", settings.GetManagementConfigParam("WaitForTaskDoneSeconds", 30));
            }
        }
    }
}
