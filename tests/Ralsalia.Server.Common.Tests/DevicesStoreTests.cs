using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Stores;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class DevicesStoreTests
    {
        [Fact]
        public void AConfirmedRestoreLetsTheDeviceGoOnWithTheTokenItWaitedWith()
        {
            var cvd = new Pvd { PendingRestoreToken = "17;1.2", ConfirmedRestoreToken = "3" };
            var device = new Container { Pvd = cvd, PendingState = PendingState.PendingRestore };

            new DevicesStore().ConfirmRestore(device, true);

            Assert.Equal(PendingState.NotPending, device.PendingState);
            Assert.True(RestoreToken.FromString("17;1.2").Matches(RestoreToken.FromString(cvd.ConfirmedRestoreToken)));
            Assert.Null(cvd.PendingRestoreToken);
            Assert.True((cvd.ActionFlags & ActionFlags.RestoreSystemOnly) != 0);
        }
    }
}
