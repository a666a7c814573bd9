using System.Threading;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Xunit;

namespace Ralsalia.Desktop.Notification.Tests
{
    [Collection("World")]
    public class ConfigurationTests : System.IDisposable
    {
        private readonly PolicyWorld world = new PolicyWorld();

        public void Dispose()
        {
            world.Dispose();
        }

        private class PolicyWorld : TestWorld, ITellerLogic
        {
            public DesktopPolicy Policy;

            public override IThread CreateThread(ThreadStart func) { return new RealThread(func, true); }
            public override ITellerLogic GetTellerLogic() { return this; }
            public DesktopPolicy RequestPolicy() { return Policy; }
            public void UploadNow() { }
            public void Snooze(int snoozeMs, string username) { }
            public void CancelPendingIo() { }
            public void CancelPendingIoForProcess(uint requestorPid) { }
            public void SupplyCredentials(string sid, string userName, string password, Ralsalia.Common.AuthenticateType createCvd) { }
            public void CheckWebAccessActivation(string sid) { }
        }

        private static void WaitFor(Configuration configuration, int policyId)
        {
            for (int i = 0; i < 100 && (configuration.PolicyId == null || configuration.PolicyId.ID != policyId); i++)
            {
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void TheServicesPolicyOverridesTheProgramsSettingsAndDefaults()
        {
            var configuration = new Configuration();
            Assert.Equal("true", configuration.GetConfigString("showBalloons"));
            Assert.Equal(7, configuration.GetConfigInt("maxDaysWithoutBackup"));

            world.Policy = new DesktopPolicy { Configuration = new DesktopPolicyConfiguration { Config = new[] { new ConfigurationType { Name = "SHOWBALLOONS", Value = "false" } } } };
            configuration.UpdatePolicyIfNeeded(new PolicyIdentifier(5));
            WaitFor(configuration, 5);
            Assert.False(configuration.GetConfigBool("showBalloons"));

            configuration.UpdatePolicyIfNeeded(new PolicyIdentifier(-1));
            Assert.True(configuration.GetConfigBool("showBalloons"));
        }

        [Fact]
        public void AFailedPolicyRequestKeepsThePreviousPolicy()
        {
            var configuration = new Configuration();
            world.Policy = null;
            configuration.UpdatePolicyIfNeeded(new PolicyIdentifier(9));
            Thread.Sleep(200);
            Assert.Null(configuration.PolicyId);
            Assert.Equal("true", configuration.GetConfigString("showBalloons"));
        }
    }
}
