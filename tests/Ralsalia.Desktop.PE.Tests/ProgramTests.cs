using System;
using System.Configuration;
using System.Reflection;
using Xunit;

namespace Ralsalia.Desktop.PE.Tests
{
    /// <summary>
    /// The pre-boot program's steps past its start: the logger's start (GetModuleFileNameW) and the
    /// console window's minimizing (user32) are Windows calls without a seam, so Main itself stops
    /// there under Mono.
    /// </summary>
    public class ProgramTests
    {
        private static void ApplyConfigSettings(params string[] args)
        {
            typeof(User32Api).Assembly.GetType("Ralsalia.Desktop.PE.Program")
                .GetMethod("ApplyConfigSettings", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        [Fact]
        public void TheCommandLinesServerPortAndSslBecomeTheSettingsTheDesktopEngineReads()
        {
            // A new name each run, as the settings file in the test's folder keeps the last run's.
            string server = Guid.NewGuid().ToString("N");
            ApplyConfigSettings(server, "8443", "true", "DEBUG");
            Assert.Equal(server + ":8443", ConfigurationManager.AppSettings["serverAddress"]);
            Assert.Equal("true", ConfigurationManager.AppSettings["useSslTransport"]);
        }
    }
}
