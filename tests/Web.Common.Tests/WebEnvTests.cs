using System;
using System.Web;
using Ralsalia.Management.Common;
using Web.Common.Auth;
using Web.Common.WebEnv;
using Xunit;

namespace Web.Common.Tests
{
    /// <summary>
    /// The real web environment as the web apps use it: the user cache is set up first (as the
    /// apps' start does), then each test is one request.
    /// </summary>
    public class WebEnvTests : IDisposable
    {
        // "domain\bob:pa:ss" in base64, as a browser sends it after "Basic ".
        private const string Credentials = "ZG9tYWluXGJvYjpwYTpzcw==";

        static WebEnvTests()
        {
            UserDataCache.Init(TimeSpan.FromMinutes(20));
        }

        private static UserDataCache Cache
        {
            get { return UserDataCache.GetInstance(); }
        }

        public void Dispose()
        {
            Cache.Clear();
            HttpContext.Current = null;
        }

        [Fact]
        public void BasicAuthorizationHeaderFindsTheUserCachedUnderItsHash()
        {
            var request = new TestRequest();
            request.Headers["Authorization"] = "Basic " + Credentials;
            request.Begin();
            Assert.Throws<SessionNotAuthenticatedException>(() => RealWebEnv.Instance.GetSessionData());

            var bob = new UserData { UserName = "bob" };
            Cache.AddUserData(CryptoUtils.OneWayEncrypt(Credentials), bob);
            Assert.Same(bob, RealWebEnv.Instance.GetSessionData());
        }

        [Fact]
        public void SessionCookieFindsTheFormLoginUserUntilTheSessionCloses()
        {
            var request = new TestRequest();
            request.Headers["Cookie"] = "ASP.NET_SessionId=s1";
            request.Begin();
            var bob = new UserData { UserName = "bob" };
            Cache.AddUserData(RealWebEnv.GetUserDataKey("s1"), bob);
            Assert.Same(bob, RealWebEnv.Instance.GetSessionData());

            RealWebEnv.Instance.CloseSession("s1");
            Assert.Throws<SessionNotAuthenticatedException>(() => RealWebEnv.Instance.GetSessionData());
        }

        [Fact]
        public void SessionCookieFindsTheFormLoginUserWhenTheAuthorizationHeaderIsNotBasic()
        {
            var bob = new UserData { UserName = "bob" };
            Cache.AddUserData(RealWebEnv.GetUserDataKey("s1"), bob);
            foreach (var authorization in new[] { "Negotiate YIIBhwYGKwYBBQUCoIIB", "Basic" })
            {
                var request = new TestRequest();
                request.Headers["Cookie"] = "ASP.NET_SessionId=s1";
                request.Headers["Authorization"] = authorization;
                request.Begin();
                Assert.Same(bob, RealWebEnv.Instance.GetSessionData());
            }
        }

        [Fact]
        public void LoginIsRefusedWhileASessionIsInProgress()
        {
            var request = new TestRequest();
            request.Headers["Authorization"] = "Basic " + Credentials;
            request.Begin();
            Cache.AddUserData(CryptoUtils.OneWayEncrypt(Credentials), new UserData { UserName = "bob" });

            string failMsg;
            Assert.False(RealWebEnv.Instance.Login(@"domain\bob", "pa:ss", false, out failMsg));
            Assert.Equal(L10n.Login.SessionInProgress, failMsg);
        }

        [Fact]
        public void LoginThatCannotReachTheWindowsLogonFailsWithAMessage()
        {
            // Under Mono the Windows LogonUser call is missing, which the login treats as any
            // failure of the logon call.
            new TestRequest().Begin();
            string failMsg;
            Assert.False(RealWebEnv.Instance.Login(@"domain\bob", "pa:ss", false, out failMsg));
            Assert.Equal(L10n.Login.ManagmentServerNotFound, failMsg);
            Assert.Equal(0, Cache.Count);
        }

        [Fact]
        public void BasicAuthenticationThrowsWhenTheCredentialsAreNotAccepted()
        {
            var request = new TestRequest();
            request.Headers["Authorization"] = "Basic " + Credentials;
            request.Begin();
            Assert.Throws<LoginFailureException>(() => RealWebEnv.Instance.DoBasicAuthentication());
            Assert.Null(Cache.GetUserData(CryptoUtils.OneWayEncrypt(Credentials)));

            // An already authenticated header is not checked again.
            var bob = new UserData { UserName = "bob" };
            Cache.AddUserData(CryptoUtils.OneWayEncrypt(Credentials), bob);
            RealWebEnv.Instance.DoBasicAuthentication();
            Assert.Same(bob, RealWebEnv.Instance.GetSessionData());
        }

        [Fact]
        public void LogoutForgetsTheBasicAuthenticatedUser()
        {
            var request = new TestRequest();
            request.Headers["Authorization"] = "Basic " + Credentials;
            request.Begin();
            Cache.AddUserData(CryptoUtils.OneWayEncrypt(Credentials), new UserData { UserName = "bob" });

            RealWebEnv.Instance.Logout();
            Assert.Throws<SessionNotAuthenticatedException>(() => RealWebEnv.Instance.GetSessionData());
        }

        [Fact]
        public void RememberedUserNameCookieIsReadBackDecrypted()
        {
            var context = new TestRequest().Begin();
            new FormsAuthenticationWrapper().SignIn(@"domain\bob", "pa:ss", true);
            var cookie = context.Response.Cookies[WebManagementConstants.UserNameCookie];
            Assert.NotEqual(@"domain\bob", cookie[WebManagementConstants.UserNameInnerCookieKey]);

            var next = new TestRequest();
            next.Headers["Cookie"] = WebManagementConstants.UserNameCookie + "=" + cookie.Value;
            next.Begin();
            Assert.Equal(@"domain\bob", RealWebEnv.Instance.GetCookie(WebManagementConstants.UserNameCookie, WebManagementConstants.UserNameInnerCookieKey, true));
        }
    }
}
