using System.Threading;
using Ralsalia.Common.SerializedObjects;
using Xunit;

namespace Ralsalia.Desktop.Notification.Tests
{
    [Collection("World")]
    public class ConfigurationTests : System.IDisposable
    {
        private readonly TestWorld world = new TestWorld();

        public void Dispose()
        {
            world.Dispose();
        }

        [Fact]
        public void TheServicesPolicyOverridesTheProgramsSettingsAndDefaults()
        {
            var configuration = world.Configuration;
            Assert.Equal("true", configuration.GetConfigString("showBalloons"));
            Assert.Equal(7, configuration.GetConfigInt("maxDaysWithoutBackup"));

            world.SendPolicy(5, "SHOWBALLOONS", "false");
            Assert.False(configuration.GetConfigBool("showBalloons"));

            configuration.UpdatePolicyIfNeeded(new PolicyIdentifier(-1));
            Assert.True(configuration.GetConfigBool("showBalloons"));
        }

        [Fact]
        public void AFailedPolicyRequestKeepsThePreviousPolicy()
        {
            var configuration = world.Configuration;
            world.SendPolicy(5, "SHOWBALLOONS", "false");
            world.Policy = null;
            configuration.UpdatePolicyIfNeeded(new PolicyIdentifier(9));
            for (int i = 0; i < 100 && world.PolicyRequests < 2; i++)
            {
                Thread.Sleep(20);
            }
            Assert.Equal(2, world.PolicyRequests);
            // The request is made under the policy lock, which the read below waits for.
            Assert.False(configuration.GetConfigBool("showBalloons"));
            Assert.Equal(5, configuration.PolicyId.ID);
        }

        [Fact]
        public void APolicyRequestOvertakenByAClearDoesNotBringThePolicyBack()
        {
            using (var held = new HeldThreadsWorld())
            {
                var configuration = held.Configuration;
                held.Policy = new DesktopPolicy { Configuration = new DesktopPolicyConfiguration { Config = new[] { new ConfigurationType { Name = "showBalloons", Value = "false" } } } };
                configuration.UpdatePolicyIfNeeded(new PolicyIdentifier(5));
                configuration.UpdatePolicyIfNeeded(new PolicyIdentifier(-1));
                held.Threads[0]();

                Assert.Null(configuration.PolicyId);
                Assert.True(configuration.GetConfigBool("showBalloons"));
            }
        }

        /// <summary>
        /// Holds the tray's threads instead of starting them, so a test runs each when it likes.
        /// </summary>
        private class HeldThreadsWorld : TestWorld
        {
            public readonly System.Collections.Generic.List<ThreadStart> Threads = new System.Collections.Generic.List<ThreadStart>();
            public override Ralsalia.Desktop.Common.IThread CreateThread(ThreadStart func) { Threads.Add(func); return new RealThread(() => { }, true); }
        }
    }
}
