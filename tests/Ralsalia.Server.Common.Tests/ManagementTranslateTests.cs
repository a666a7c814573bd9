using System;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    /// <summary>
    /// The admin API's pages as the console reads them: the rows through the admin logic,
    /// translated, over the server's tables on SQLite.
    /// </summary>
    public class ManagementTranslateTests : IDisposable
    {
        private readonly SqliteDatabase sqlite = new SqliteDatabase();

        public ManagementTranslateTests()
        {
            ManagementEnvironment.SetProvider(new ManagementEnvironmentProvider(new WorkTaskTests.TestEnvironment(sqlite.Environment, null), null));
            AdminApi.Initialize();
        }

        public void Dispose()
        {
            sqlite.Dispose();
        }

        private T Save<T>(T entity)
        {
            sqlite.Storage.RunUpdate(s => s.Save(entity));
            return entity;
        }

        [Fact]
        public void ACvdPageCarriesItsDevicesStateAndItsOwnFieldsWithUnsetTimesAsDefaults()
        {
            var reflector = Save(new Container { MachineName = "BR-1" });
            var policy = Save(new Policy { Name = "Backup only", NoUploads = true });
            var cvd = Save(new Pvd { Name = "CVD-5", Policy = policy, LastUploadTime = new DateTime(2020, 1, 2), PvdDriveLetters = "C:" });
            Save(new Pvd { Name = "bare" });
            var device = Save(new Container
                {
                    MachineName = "PC-7",
                    MachineModelName = "T480",
                    PendingState = PendingState.PendingActivation,
                    State = ContainerMode.ManuallySuspended,
                    BranchReflector = reflector,
                    BranchReflectorId = reflector.ContainerId.Id,
                    Pvd = cvd,
                    PvdId = cvd.PvdId
                });

            QueryPage<ManagementCvdInfo> infos = new AdminApi().NextPvds(new PageProperties(new SortDescription(ElementProperties.CVD_ID, ElementsOrder.ASCENDING), FilterExpressions.And(), 1, 10));

            Assert.Equal(new[] { 1, 1, 2 }, new[] { infos.PageCount, infos.PageIndex, infos.TotalElements });
            Assert.False(infos.NextPageAvailable);
            ManagementCvdInfo info = infos.Elements[0];
            Assert.Equal(cvd.PvdId, info.PvdId);
            Assert.Equal("CVD-5", info.Name);
            Assert.Equal(device.ContainerId, info.ContainerId);
            Assert.Equal("T480", info.ContainerModelName);
            Assert.Equal((int)PendingState.PendingActivation, info.DevicePending);
            Assert.Equal((int)ContainerMode.ManuallySuspended, info.ContainerState);
            Assert.Equal("BR-1", info.BranchReflectorName);
            Assert.Equal(reflector.ContainerId, info.BranchReflectorId);
            Assert.Equal(default(DateTime), info.ConnectTime);
            Assert.Equal(new DateTime(2020, 1, 2), info.LastUploadTime);
            Assert.Equal("Backup only", info.PolicyName);
            Assert.True(info.ImageManagementOnly);
            Assert.Equal("C:", info.DriveLetters);

            ManagementCvdInfo bare = infos.Elements[1];
            Assert.Null(bare.ContainerId);
            Assert.Null(bare.PolicyName);
        }

        [Fact]
        public void TheArchivePagesHoldOnlyArchivedCvdsAndTheOtherPagesLeaveThemOut()
        {
            var live = Save(new Pvd { Name = "live" });
            var archived = Save(new Pvd { Name = "archived", ArchiveDate = new DateTime(2020, 1, 2) });
            var api = new AdminApi();

            Assert.Equal(new[] { archived.PvdId }, api.NextArchivedPvds(new PageProperties()).Elements.Select(c => c.PvdId));
            Assert.Equal(new[] { live.PvdId }, api.GetAllPvdsPageOf(new PageProperties(new SortDescription(ElementProperties.CVD_ID, ElementsOrder.ASCENDING), null, 1, 10), live.PvdId).Elements.Select(c => c.PvdId));
            Assert.Equal(new[] { archived.PvdId.Id }, sqlite.Storage.RunQuery(s => sqlite.Environment.PagingStorageOperations.NextArchivePvds(s, new PageProperties())).Elements.Select(c => c.PvdId.Id));
        }
    }
}
