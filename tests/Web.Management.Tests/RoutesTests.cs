using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Web.Http.Hosting;
using Xunit;

namespace Web.Management.Tests
{
    /// <summary>
    /// The Web API route table as the app registers it: each request resolves to a controller action.
    /// </summary>
    public class RoutesTests
    {
        private static string ActionFor(HttpMethod method, string path)
        {
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            var request = new HttpRequestMessage(method, "http://localhost/" + path);
            var routeData = config.Routes.GetRouteData(request);
            Assert.NotNull(routeData);
            request.Properties[HttpPropertyKeys.HttpConfigurationKey] = config;
            request.Properties[HttpPropertyKeys.HttpRouteDataKey] = routeData;
            var context = new HttpControllerContext(config, routeData, request)
            {
                ControllerDescriptor = new DefaultHttpControllerSelector(config).SelectController(request)
            };
            return context.ControllerDescriptor.ControllerName + "." + new ApiControllerActionSelector().SelectAction(context).ActionName;
        }

        [Fact]
        public void EveryPolicyVerbAndTheDefaultRouteReachTheirActions()
        {
            const string id = "policies/0102030405060708090a0b0c0d0e0f10";
            Assert.Equal("Policies.GetPolicy", ActionFor(HttpMethod.Get, id));
            Assert.Equal("Policies.GetAllPolicies", ActionFor(HttpMethod.Get, "policies"));
            Assert.Equal("Policies.CreatePolicy", ActionFor(HttpMethod.Post, "policies"));
            Assert.Equal("Policies.UpdatePolicy", ActionFor(HttpMethod.Put, id));
            Assert.Equal("Policies.DeleteInstance", ActionFor(HttpMethod.Delete, id));
            // DefaultApi matches a request with no id.
            Assert.Equal("License.GetLicenseInfo", ActionFor(HttpMethod.Get, "api/License"));
        }
    }
}
