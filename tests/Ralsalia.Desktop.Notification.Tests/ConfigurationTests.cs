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
            world.Policy = null;
            configuration.UpdatePolicyIfNeeded(new PolicyIdentifier(9));
            Thread.Sleep(200);
            Assert.Null(configuration.PolicyId);
            Assert.Equal("true", configuration.GetConfigString("showBalloons"));
        }
    }
}
