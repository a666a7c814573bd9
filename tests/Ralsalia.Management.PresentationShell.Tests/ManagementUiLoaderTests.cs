using Management.ClientCommon;
using Moq;
using Ralsalia.Common;
using Xunit;

namespace Ralsalia.Management.PresentationShell.Tests
{
    public class ManagementUiLoaderTests
    {
        [Fact]
        public void UnreachableServerIsReportedAndDropped()
        {
            // No AdminClientEndpoint is configured here, so the connection cannot be built.
            var snapin = new Mock<IManagementSnapin>();
            var loader = new ManagementUiLoader(snapin.Object);

            loader.InitServer("localhost");
            loader.InitServer("localhost");
            loader.OnShutdown();

            snapin.Verify(s => s.ShowErrorDialog(ManagementStrings.UnknownHost(), ManagementStrings.ConnectionToServerFailed()), Times.Exactly(2));
            snapin.Verify(s => s.ShowErrorDialog(ManagementStrings.ServerAlreadyExists(), It.IsAny<string>()), Times.Never());
        }

        [Fact]
        public void DroppingAServerKeepsTheViewSettingsOfAServerWhoseNameItPrefixes()
        {
            var snapin = new Mock<IManagementSnapin>();
            var loader = new ManagementUiLoader(snapin.Object);
            loader.CreateViewSettings("localhost2", typeof(string), 1, null, ElementProperties.CVD_NAME, ElementsOrder.ASCENDING, null);

            loader.InitServer("localhost");
            loader.OnShutdown();

            Assert.NotNull(loader.UserSettings("localhost2", typeof(string), 1));
        }
    }
}
