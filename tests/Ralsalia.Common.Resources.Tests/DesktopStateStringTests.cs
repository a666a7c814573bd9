using System;
using Ralsalia.Common.SerializedObjects;
using Xunit;

namespace Ralsalia.Common.Resources.Tests
{
    public class DesktopStateStringTests
    {
        private static DesktopTransferProgress Half()
        {
            return new DesktopTransferProgress { currentBytes = 500, totalBytes = 1000 };
        }

        [Fact]
        public void StateTurnsIntoItsNameWithPhasePrefixAndVerificationSuffix()
        {
            Assert.Equal("Restore", DesktopStateString.GetDesktopStateString(DesktopState.Restore));
            Assert.Equal("InitiatingRestore", DesktopStateString.GetDesktopStateString(DesktopState.Restore_Initializing));
            Assert.Equal("FinalizingUploadChanges", DesktopStateString.GetDesktopStateString(DesktopState.Finalizing | DesktopState.UploadChanges));
            Assert.Equal("DownloadImageVerification", DesktopStateString.GetDesktopStateString(DesktopState.DownloadImage, true));
            Assert.Equal("ForcedReboot", DesktopStateString.GetDesktopStateString(DesktopState.ForcedReboot, true));
        }

        [Fact]
        public void EveryStateHasAText()
        {
            foreach (DesktopState state in Enum.GetValues(typeof(DesktopState)))
            {
                Assert.False(string.IsNullOrEmpty(DesktopStateString.GetDesktopStateString(state)), state.ToString());
            }
        }

        [Fact]
        public void DisconnectedShowsDisconnectedUnlessInitializingOrPendingReboot()
        {
            Assert.Equal("Disconnected", DesktopStateString.GetDesktopStateString(DesktopState.Restore, null, 0, false));
            Assert.Equal("InitiatingRestore", DesktopStateString.GetDesktopStateString(DesktopState.Restore_Initializing, null, 0, false));
            Assert.Equal("PendingReboot", DesktopStateString.GetDesktopStateString(DesktopState.PendingUpgrade, null, 0, false));
        }

        [Fact]
        public void ProgressIsAppendedOnlyToTransferStatesWithoutPendingReboot()
        {
            Assert.Equal("Streaming - 50%", DesktopStateString.GetDesktopStateString(DesktopState.Streaming, Half(), DesktopSupplementState.SignatureScan));
            Assert.Equal("InitiatingRestore - 60%", DesktopStateString.GetDesktopStateString(DesktopState.Restore_Initializing, Half(), DesktopSupplementState.SignatureScan));
            Assert.Equal("PendingReboot", DesktopStateString.GetDesktopStateString(DesktopState.PendingRebootStreaming, Half(), 0));
            Assert.Equal("Idle", DesktopStateString.GetDesktopStateString(DesktopState.Idle, Half(), 0));
        }

        [Fact]
        public void IgnitionStepKeyTurnsIntoItsFormattedTextAndUnknownKeyIntoEmptyText()
        {
            var status = new DesktopServiceStatus { ignitionStepDescriptionResourceKey = "WaitForPnp" };
            Assert.Equal("WaitForPnp", DesktopStateString.LocalizedIgnitionString(status));
            status.ignitionStepDescriptionFormatParameters = new object[] { 3 };
            Assert.Equal("WaitForPnp", DesktopStateString.LocalizedIgnitionString(status));
            status.ignitionStepDescriptionResourceKey = "NoSuchStep";
            Assert.Equal("", DesktopStateString.LocalizedIgnitionString(status));
        }
    }
}
