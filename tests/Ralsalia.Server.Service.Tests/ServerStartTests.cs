using System;
using System.Reflection;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Server.Server;
using Xunit;

namespace Ralsalia.Server.Service.Tests
{
    // Each sets or reads the process-wide configuration, so they do not run side by side.
    [Collection("ConfigEnvironment")]
    public class ServerStartTests
    {
        /// <summary>
        /// The program's start, as Main runs it with a guid file named: the guid location reaches
        /// the configuration, and starting stops at the first database read (no SQL Server here)
        /// with the exception that ends the service.
        /// </summary>
        [Fact]
        public void StartTakesTheGuidLocationAndStopsAtTheDatabase()
        {
            MethodInfo main = typeof(ServerLoader).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

            var failure = Assert.Throws<TargetInvocationException>(() => main.Invoke(null, new object[] { new[] { "/tmp/server-guid.txt" } }));

            Assert.Equal("/tmp/server-guid.txt", ConfigEnvironment.GetConfigString(ConfigParameter.ServerGuidLocation));
            Assert.IsType<System.Data.SqlClient.SqlException>(failure.InnerException);
        }
    }
}
