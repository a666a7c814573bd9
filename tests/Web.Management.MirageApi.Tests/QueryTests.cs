using System;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Management.MirageApi.Query;
using Web.Management.MirageApi.Types;
using Xunit;
using AssignmentStatus = Ralsalia.Common.SerializedObjects.AssignmentStatus;
using AssignmentType = Ralsalia.Common.SerializedObjects.AssignmentType;
using ImageVersion = Ralsalia.Common.SerializedObjects.ImageVersion;
using TaskName = Ralsalia.Common.SerializedObjects.TaskName;

namespace Web.Management.MirageApi.Tests
{
    /// <summary>
    /// Each query: the filter the management server receives and the details the client gets.
    /// </summary>
    public class QueryTests
    {
        private readonly Environment env = new Environment();
        private readonly MitService service = new MitService();

        private static QueryDefinition Where(FilterField field, object value)
        {
            return new QueryDefinition { Filter = new QueryFilterEquals { Field = field, Value = value } };
        }

        private FilterExpression Sent(string method)
        {
            return env.Admin.Args(method).OfType<PageProperties>().Single().Filter;
        }

        [Fact]
        public void VolumeQuery()
        {
            env.Admin.On("NextVolumes", a => FakeAdminApi.Page(new VolumeWithCvdCount { Id = 3, Name = "v", Path = "\\\\s\\v" }));

            var result = service.Volume_Query(new QueryDefinition { Filter = new QueryFilterContains { Field = FilterField.VOLUME_NAME, Value = "v" } });

            var sent = Sent("NextVolumes").FilterDescriptions.Single();
            Assert.Equal((int)ElementProperties.VOLUME_NAME, sent.Field);
            Assert.Equal(QueryFilterOperator.Contains, sent.Operator);
            var volume = (VolumeDetails)result.Elements.Single();
            Assert.Equal(3, volume.Id.IdValue);
            Assert.Equal(0, result.PageIndex);
        }

        [Fact]
        public void PendingDeviceQuery()
        {
            env.Admin.On("NextContainers", a => FakeAdminApi.Page(new ContainerInfo
            {
                ContainerId = new ContainerId(5), MachineName = "pc", OsVersion = (int)OSVersion.Win7EmbeddedX64, Attributes = (long)ContainerState.Connected
            }));

            var result = service.PendingDevice_Query(Where(FilterField.DEVICE_CONNECTION_STATE, true));

            Assert.Equal(ContainerType.Pending, env.Admin.Args("NextContainers")[0]);
            Assert.Equal(0, Sent("NextContainers").FilterDescriptions.Single().Value);
            var device = (DeviceDetails)result.Elements.Single();
            Assert.Equal(OsVersionStrings.WIN7X64_EMBEDDED, device.Os);
            Assert.True(device.Connected);
        }

        [Fact]
        public void CvdQueryWithTheirLatestEvents()
        {
            env.Admin.On("NextCvdAppLayers", a => FakeAdminApi.Page(new CvdAppLayerInfo
            {
                PvdId = new PvdId(7), ContainerId = new ContainerId(5),
                Status = new ContainerServiceStatusInfo { State = (int)(DesktopState.Rebase | DesktopState.Initializing) }
            }));
            env.Admin.On("NextEvents", a => FakeAdminApi.Page(Enumerable.Range(1, 12)
                .Select(i => new EventInfo { Id = new EventId(i), CvdId = new PvdId(7), Type = (sbyte)ClientEventType.JOIN_DOMAIN }).ToArray()));

            var result = service.Cvd_Query(Where(FilterField.CVD_CLIENT_STATE, ClientStateStrings.Uploading));

            var status = (ContainerServiceStatusInfo)Sent("NextCvdAppLayers").FilterDescriptions.Single().Value;
            Assert.Equal((int)DesktopState.UploadChanges, status.State);
            var cvd = (CvdDetails)result.Elements.Single();
            Assert.Equal(ClientStateStrings.RebasePrefetchInitializing, cvd.ClientState);
            Assert.Equal(10, cvd.ClientEvents.Length);
            Assert.Equal(EventTypeString.JoinDomain, cvd.ClientEvents[0].EventType);
        }

        [Fact]
        public void CvdGetOfAnUnknownIdIsAnError()
        {
            env.Admin.On("NextCvdAppLayers", a => FakeAdminApi.Page<CvdAppLayerInfo>());

            Assert.Throws<ArgumentException>(() => service.Cvd_Get(new Id { IdValue = 9 }));
        }

        [Fact]
        public void PolicyQueryByImageId()
        {
            env.Admin.On("NextPolicies", a => FakeAdminApi.Page(new PolicyInfo { PolicyIdentifier = new PolicyIdentifier(2, new ImageVersion(1, 3)), Name = "p" }));

            var result = service.Policy_Query(new QueryDefinition
            {
                Filter = new QueryFilterNotEquals { Field = FilterField.POLICY_IMAGEID, Value = new ImageId { Id = new Id { IdValue = 2 }, Version = new Types.ImageVersion { Major = 1 } } }
            });

            var sent = Sent("NextPolicies");
            Assert.IsType<FilterOrExpression>(sent);
            Assert.Equal(new[] { (int)ElementProperties.POLICY_ID, (int)ElementProperties.POLICY_VERSION }, sent.FilterDescriptions.Select(d => d.Field));
            Assert.Equal(3, ((PolicyDetails)result.Elements.Single()).ImageId.Version.Minor);
        }

        [Fact]
        public void LayerQueriesKeepToTheirLayerType()
        {
            env.Admin.On("NextBIs", a => FakeAdminApi.Page(new BaseImageInfo { BiIdentifier = new ImageIdentifier(4, new ImageVersion(2, 0)), Name = "base" }));

            var result = service.BaseLayer_Query(Where(FilterField.BASE_IMAGE_LAYER_NAME, "base"));

            Assert.Equal(new object[] { (int)LayerType.Base, "base" }, Sent("NextBIs").FilterExpressions.SelectMany(e => e.FilterDescriptions).Select(d => d.Value));
            Assert.Equal(4, ((LayerDetails)result.Elements.Single()).ImageId.Id.IdValue);
            service.AppLayer_Query(new QueryDefinition());
            Assert.Equal((int)LayerType.App, Sent("NextBIs").FilterDescriptions.Single().Value);
        }

        [Fact]
        public void CollectionCvdQuery()
        {
            env.Admin.On("NextCollections", a => FakeAdminApi.Page(new CollectionInfo { CollectionId = new CollectionId(4), Name = "c" }));
            env.Admin.On("NextCollectionCvds", a => new QueryPage<ManagementCvdInfo>(new[] { new ManagementCvdInfo { PvdId = new PvdId(7) } }, 2, 1, 201, true));
            env.Admin.On("NextCvdAppLayers", a => FakeAdminApi.Page(new CvdAppLayerInfo { PvdId = new PvdId(7), Name = "cvd7" }));
            env.Admin.On("NextEvents", a => FakeAdminApi.Page<EventInfo>());

            var result = service.CollectionCvd_Query(new Id { IdValue = 4 }, new QueryDefinition());

            Assert.Equal(4, ((CollectionId)env.Admin.Args("NextCollectionCvds")[0]).Id);
            Assert.Equal("cvd7", ((CvdDetails)result.Elements.Single()).Name);
            Assert.Equal(201, result.TotalElements);
        }

        [Fact]
        public void CollectionCvdQueryOfAnUnknownCollectionIsAnError()
        {
            env.Admin.On("NextCollections", a => FakeAdminApi.Page<CollectionInfo>());

            Assert.Throws<ArgumentException>(() => service.CollectionCvd_Query(new Id { IdValue = 4 }, new QueryDefinition()));
        }

        [Fact]
        public void AssignmentQueryHidesDeletedAssignments()
        {
            env.Admin.On("NextAssignments", a => FakeAdminApi.Page(
                new AssignmentInfo { Id = 1, Status = (int)AssignmentStatus.Done, Type = (int)AssignmentType.MigrationBaseLayerDownloadOnly, TaskName = TaskName.Migration },
                new AssignmentInfo { Id = 2, Status = (int)AssignmentStatus.Done, Type = (int)AssignmentType.UpdateDefault, TaskName = TaskName.CaptureBI }));

            var result = service.Assignment_Query(Where(FilterField.ASSIGNMENT_STATUS, Types.AssignmentStatus.Done));

            var sent = Sent("NextAssignments").FilterExpressions.SelectMany(e => e.FilterDescriptions).Concat(Sent("NextAssignments").FilterDescriptions);
            Assert.Contains(sent, d => d.Field == (int)ElementProperties.ASSIGNMENT_STATUS && Equals(d.Value, (int)AssignmentStatus.Done));
            Assert.Contains(sent, d => d.Field == (int)ElementProperties.ASSIGNMENT_OBSOLETE && Equals(d.Value, false));
            var details = result.Elements.Cast<AssignmentDetails>().ToList();
            Assert.Equal(Types.AssignmentType.MigrationBaseLayerDownloadOnly, details[0].Type);
            Assert.Equal(new[] { "Others", "Others" }, new[] { details[1].Type, details[1].TaskName });
        }

        [Fact]
        public void DownloadOnlyMigrationQuery()
        {
            env.Admin.On("NextCvdsMigrationDownloadOnlyStatuses", a => FakeAdminApi.Page(
                new CvdMigrationDownloadStatusInfo { CvdId = new PvdId(7), DownloadStatus = MigrationDownloadOnlyStatusTypes.Completed }));

            var result = service.OsMigrationCvd_QueryDownloadOnly(Where(FilterField.DOWNLOAD_ONLY_MIGRATION_STATUS, DownloadOnlyMigrationStatus.COMPLETE));

            Assert.Equal((int)MigrationDownloadOnlyStatusTypes.Completed, Sent("NextCvdsMigrationDownloadOnlyStatuses").FilterDescriptions.Single().Value);
            Assert.Equal(DownloadOnlyMigrationStatus.COMPLETE, ((CvdDownloadOnlyMigrationDetails)result.Elements.Single()).DownloadOnlyMigrationStatus);
            Assert.Throws<ArgumentException>(() => service.OsMigrationCvd_QueryDownloadOnly(Where(FilterField.DOWNLOAD_ONLY_MIGRATION_STATUS, "Done")));
        }

        [Fact]
        public void FilterValuesMustMatchTheirField()
        {
            env.Admin.On("NextCvdAppLayers", a => FakeAdminApi.Page<CvdAppLayerInfo>());

            Assert.Throws<ArgumentException>(() => service.Cvd_Query(Where(FilterField.CVD_NAME, 5)));
            Assert.Throws<ArgumentException>(() => service.Cvd_Query(Where(FilterField.CVD_ID, null)));
            Assert.Throws<ArgumentException>(() => service.Cvd_Query(Where(FilterField.CVD_POLICY_ID, new Id { IdValue = 1L << 40 })));
            service.Cvd_Query(Where(FilterField.CVD_DEVICE_ID, null));
            Assert.Null(Sent("NextCvdAppLayers").FilterDescriptions.Single().Value);
        }
    }
}
