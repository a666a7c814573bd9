using System;
using System.Reflection;
using Ralsalia.Management.Server;
using Xunit;

namespace Ralsalia.Management.Service.Tests
{
    // Each sets or reads the process-wide configuration, so they do not run side by side.
    [Collection("ConfigEnvironment")]
    public class ManagementStartTests
    {
        /// <summary>
        /// The program's start, as Main runs it: under Mono it stops where the I/O thread pool
        /// opens its completion port (kernel32), before the database, with the exception that ends
        /// the service.
        /// </summary>
        [Fact]
        public void StartStopsAtTheIoCompletionPort()
        {
            MethodInfo main = typeof(ManagementLoader).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

            var failure = Assert.Throws<TargetInvocationException>(() => main.Invoke(null, new object[] { new string[0] }));

            Assert.IsType<EntryPointNotFoundException>(failure.InnerException);
            Assert.Contains("IoThreadPool", failure.InnerException.StackTrace);
        }
    }
}
