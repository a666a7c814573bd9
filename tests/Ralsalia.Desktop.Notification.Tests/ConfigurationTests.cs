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
    }
}
