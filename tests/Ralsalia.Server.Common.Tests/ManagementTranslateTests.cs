using System;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class ManagementTranslateTests
    {
        [Fact]
        public void ACvdPageCarriesItsDevicesStateAndItsOwnFieldsWithUnsetTimesAsDefaults()
        {
            var reflector = new Container { ContainerId = new ContainerId(9), MachineName = "BR-1" };
            var device = new Container
                {
                    ContainerId = new ContainerId(3),
                    MachineName = "PC-7",
                    MachineModelName = "T480",
                    PendingState = PendingState.PendingActivation,
                    State = ContainerMode.ManuallySuspended,
                    Status = new ContainerServiceStatus(DesktopState.Idle, true),
                    BranchReflector = reflector,
                    BranchReflectorId = 9,
                    ConnectTime = null
                };
            var cvd = new Pvd
                {
                    PvdId = new PvdId(5),
                    Name = "CVD-5",
                    Container = device,
                    Policy = new Policy { Name = "Backup only", NoUploads = true },
                    LastUploadTime = new DateTime(2020, 1, 2),
                    PvdDriveLetters = "C:"
                };
            IQueryPage<Pvd> page = new QueryPage<Pvd>(new[] { cvd }, 3, 2, 21, true);

            QueryPage<ManagementCvdInfo> infos = Translate.ToManagementCvdInfoQueryPage(null, page);

            Assert.Equal(new[] { 3, 2, 21 }, new[] { infos.PageCount, infos.PageIndex, infos.TotalElements });
            Assert.True(infos.NextPageAvailable);
            ManagementCvdInfo info = Assert.Single(infos.Elements);
            Assert.Equal(new PvdId(5), info.PvdId);
            Assert.Equal("CVD-5", info.Name);
            Assert.Equal(new ContainerId(3), info.ContainerId);
            Assert.Equal("T480", info.ContainerModelName);
            Assert.Equal((int)PendingState.PendingActivation, info.DevicePending);
            Assert.Equal((int)ContainerMode.ManuallySuspended, info.ContainerState);
            Assert.Equal((int)DesktopState.Idle, info.Status.State);
            Assert.True(info.Status.VerifyingDownload);
            Assert.Equal("BR-1", info.BranchReflectorName);
            Assert.Equal(new ContainerId(9), info.BranchReflectorId);
            Assert.Equal(default(DateTime), info.ConnectTime);
            Assert.Equal(new DateTime(2020, 1, 2), info.LastUploadTime);
            Assert.Equal("Backup only", info.PolicyName);
            Assert.True(info.ImageManagementOnly);
            Assert.Equal("C:", info.DriveLetters);

            ManagementCvdInfo bare = Translate.ToManagementCvdInfo(null, new Pvd { PvdId = new PvdId(6) });
            Assert.Null(bare.ContainerId);
            Assert.Null(bare.PolicyName);
        }
    }
}
