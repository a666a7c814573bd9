using Ralsalia.Common.SerializedObjects;
using Xunit;

namespace Ralsalia.Common.Tests
{
    public class OsFlowTests
    {
        private readonly OsFlowUtils flows = new OsFlowUtils();

        [Fact]
        public void MigrationNeverGoesFromA64BitDeviceToA32BitImage()
        {
            Assert.True(flows.IsAllowed(OsFlow.Migration, OSVersion.Win7, OSVersion.Win10x64));
            Assert.True(flows.IsAllowed(OsFlow.Migration, OSVersion.Win7x64, OSVersion.Win10x64));
            Assert.False(flows.IsAllowed(OsFlow.Migration, OSVersion.Win7x64, OSVersion.Win10));
            Assert.False(flows.IsAllowed(OsFlow.Migration, OSVersion.Win10, OSVersion.Win7));
        }

        [Fact]
        public void RebaseRefusesTheCrossBitnessWin8ToWin7CellsRestoreFullAllows()
        {
            Assert.True(flows.IsAllowed(OsFlow.RestoreFull, OSVersion.Win8_0x64, OSVersion.Win7));
            Assert.False(flows.IsAllowed(OsFlow.Rebase, OSVersion.Win8_0x64, OSVersion.Win7));
            Assert.True(flows.IsAllowed(OsFlow.Rebase, OSVersion.Win8_0x64, OSVersion.Win7x64));
        }

        [Fact]
        public void RestoreAnyAllowsWhatAnyRestoreKindAllows()
        {
            Assert.True(flows.IsAllowed(OsFlow.RestoreFull, OSVersion.Win8_0, OSVersion.Win8_0x64));
            Assert.False(flows.IsAllowed(OsFlow.RestoreUserData, OSVersion.Win8_0, OSVersion.Win8_0x64));
            Assert.True(flows.IsAllowed(OsFlow.RestoreAny, OSVersion.Win8_0, OSVersion.Win8_0x64));
            Assert.False(flows.IsAllowed(OsFlow.RestoreAny, OSVersion.Win10, OSVersion.Win8_1));
        }
    }
}
