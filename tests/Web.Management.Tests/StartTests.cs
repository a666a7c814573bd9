using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using Xunit;

namespace Web.Management.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The app's start (Global.asax), run in an application domain set up as Mono's ASP.NET host
        /// sets up the app's: its folder holds the shipped Web.config. Web API is then served in
        /// memory; the host's BuildManager, which lists the app's assemblies, is not here, so
        /// controllers are looked up in the loaded assemblies.
        /// </summary>
        private class App : MvcApplication
        {
            public static void StartAndAskTheVersion()
            {
                new App().Application_Start(null, EventArgs.Empty);
                HttpConfiguration config = GlobalConfiguration.Configuration;
                config.Services.Replace(typeof(IAssembliesResolver), new DefaultAssembliesResolver());
                using (var client = new HttpClient(new HttpServer(config)))
                {
                    HttpResponseMessage response = client.GetAsync("http://localhost/version").Result;
                    AppDomain.CurrentDomain.SetData("status", response.StatusCode);
                    AppDomain.CurrentDomain.SetData("body", response.Content.ReadAsStringAsync().Result);
                }
            }
        }

        [Fact]
        public void TheStartedAppAnswersItsShippedVersionWithoutSignIn()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string copies = Path.Combine(Path.GetTempPath(), "StartTests-" + Guid.NewGuid().ToString("N"));
            // The app loads shadow copies of the assemblies: under Mono, an assembly another domain
            // loaded first from the same file is missed by this domain's later type scans.
            var setup = new AppDomainSetup
            {
                ApplicationBase = folder, ConfigurationFile = Path.Combine(folder, "Web.config"),
                ShadowCopyFiles = "true", CachePath = copies, ApplicationName = "Web.Management"
            };
            AppDomain app = AppDomain.CreateDomain("Web.Management", null, setup);
            try
            {
                app.SetData(".appPath", folder);
                app.SetData(".appVPath", "/");
                app.SetData(".:!MonoAspNetHostedApp!:.", "yes");
                app.DoCallBack(App.StartAndAskTheVersion);

                Assert.Equal(HttpStatusCode.OK, app.GetData("status"));
                // The ApiVersion of the shipped Web.config.
                Assert.Contains("\"version\":\"1.0\"", (string)app.GetData("body"));
            }
            finally
            {
                AppDomain.Unload(app);
                Directory.Delete(copies, true);
            }
        }
    }
}
