using System.Linq;
using System.Security.Principal;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Win32Interop;
using Xunit;

namespace Web.Common.Tests
{
    public class WebProxyTests
    {
        /// <summary>The signed-in user's token; under Mono, the identity the tests run as.</summary>
        private static WebProxy Proxy()
        {
            new TestRequest().Begin();
            return new WebProxy(new SessionToken(WindowsIdentity.GetCurrent().Token));
        }

        [Fact]
        public void DeviceSearchAsksTheServiceForAnyWordInAnyField()
        {
            using (var service = new AdminService())
            {
                var page = Proxy().GetCvds("PC12  1234", 10, 2);
                Assert.Equal(7, page.TotalElements);

                var query = service.Queries.Single();
                Assert.Equal(10, query.PageSize);
                Assert.Equal(2, query.PageIndex);
                Assert.Equal(ElementProperties.CVD_NAME, query.SortDescription.SortBy);
                var words = query.Filter.FilterExpressions;
                Assert.Equal(2, words.Count);
                Assert.All(words, w => Assert.IsType<FilterOrExpression>(w));
                Assert.Equal(new[] { "pc12" }, words[0].FilterDescriptions.Select(d => d.Value).Distinct());
                Assert.Equal(5, words[0].FilterDescriptions.Count);
                var id = words[1].FilterDescriptions.Single(d => d.Field == (int)ElementProperties.CVD_ID);
                Assert.Equal(1234L, id.Value);
                Assert.Equal(QueryFilterOperator.Eq, id.Operator);
            }
        }

        [Fact]
        public void ACallEndsTheImpersonationOfTheSignedInUser()
        {
            using (var service = new AdminService())
            {
                new TestRequest().Begin();
                string before = WindowsIdentity.GetCurrent().Name;
                service.Values["timeout"] = "30";
                // Under Mono a token is a user id; 65534 is nobody.
                var proxy = new WebProxy(new SessionToken(new System.IntPtr(65534)));

                Assert.Equal(30, proxy.GetConfigParam("timeout", 0));
                Assert.Equal(before, WindowsIdentity.GetCurrent().Name);
            }
        }

        [Fact]
        public void DeviceSearchWithoutWordsAnswersAnEmptyPageItself()
        {
            using (var service = new AdminService())
            {
                var page = Proxy().GetCvds("   ", 10, 2);
                Assert.Empty(page.Elements);
                Assert.Empty(service.Queries);
            }
        }
    }
}
