using System.Net;
using System.Net.Http;
using System.Web.Http;
using Xunit;

namespace Web.Management.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The app's own Web API configuration, as its start registers it, served in memory.
        /// </summary>
        [Fact]
        public void TheStartedAppAnswersItsVersionWithoutSignIn()
        {
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            using (var server = new HttpServer(config))
            using (var client = new HttpClient(server))
            {
                HttpResponseMessage response = client.GetAsync("http://localhost/version").Result;

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Contains("\"version\":\"2.0\"", response.Content.ReadAsStringAsync().Result);
            }
        }
    }
}
