using System;
using Web.Common.Auth;
using Web.Common.Utils;
using Xunit;

namespace Web.Common.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void CachedUserIsNotReplacedByALaterOneUnderTheSameKey()
        {
            UserDataCache.Init(TimeSpan.FromMinutes(20));
            var cache = UserDataCache.GetInstance();
            var first = new UserData { UserName = "first" };
            Assert.Null(cache.AddUserData("k", first));
            Assert.Same(first, cache.AddUserData("k", new UserData { UserName = "second" }, UserDataCachePriority.AbsoluteExpiry));
            Assert.Same(first, cache.RemoveUserData("k"));
            Assert.Null(cache.GetUserData("k"));
        }

        [Fact]
        public void HostNameIsTakenFromTheReverseLookupAnswer()
        {
            const string answer = "Server:  dns.example\nAddress:  10.0.0.1\n\nName:    mgmt.example.com\r\nAddress:  10.0.0.5\n";
            Assert.Equal("mgmt.example.com", IpUtils.ExtractHost(answer));
            Assert.Null(IpUtils.ExtractHost("*** dns.example can't find 10.0.0.5: Non-existent domain"));
        }
    }
}
