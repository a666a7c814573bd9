using System.Collections.Generic;
using Management.ClientCommon.Controls;
using Moq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;
using Xunit;

namespace Ralsalia.Management.ClientLogic.Tests
{
    public class MachineNamePresenterTests
    {
        private readonly Console console = new Console();
        private readonly Mock<IMachineNameControl> control = new Mock<IMachineNameControl>();
        private readonly MachineNamePresenter presenter;

        public MachineNamePresenterTests()
        {
            control.SetupAllProperties();
            console.Api.Setup(a => a.GetConfigParams()).Returns(new Dictionary<string, string>());
            presenter = new MachineNamePresenter(console.Snapin.Object, console.Api.Object, Console.ServerIp);
            presenter.SetControl(control.Object);
        }

        [Fact]
        public void KeepingTheNameSendsNoDomainButARevertAlwaysSendsWhereToJoin()
        {
            control.Object.KeepName = true;
            Assert.Null(presenter.GetDomainInfo());

            presenter.InitNamesForRevert(new ManagementCvdInfo { Name = "current" }, new ExtendedArchiveInfo { MachineName = "snapshot" });
            control.Object.DomainMember = false;
            control.Object.Workgroup = "WORKGROUP";
            var info = presenter.GetDomainInfo();

            Assert.Equal("snapshot", info.MachineName);
            Assert.Equal("WORKGROUP", info.DomainName);
            Assert.Equal(string.Empty, info.User);
        }

        [Fact]
        public void GoingBackFromOneDeviceToSeveralDropsTheSingleDevicesName()
        {
            console.Api.Setup(a => a.ListAdData()).Returns(new AdData());
            var one = new ContainerInfo { MachineName = "pc-1" };
            var two = new ContainerInfo { MachineName = "pc-2" };

            presenter.InitNamesForProvisioning(new List<ContainerInfo> { one, two });
            presenter.InitNamesForProvisioning(new List<ContainerInfo> { one });
            Assert.Equal("pc-1", control.Object.DeviceName);

            presenter.InitNamesForProvisioning(new List<ContainerInfo> { one, two });
            Assert.Equal(string.Empty, control.Object.DeviceName);
            Assert.True(control.Object.KeepName);
        }
    }
}
