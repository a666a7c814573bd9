using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Management.MirageApi.Types;
using Xunit;
using AssignmentStatus = Ralsalia.Common.SerializedObjects.AssignmentStatus;
using AssignmentType = Ralsalia.Common.SerializedObjects.AssignmentType;
using ImageVersion = Ralsalia.Common.SerializedObjects.ImageVersion;

namespace Web.Management.MirageApi.Tests
{
    /// <summary>
    /// Each batch operation: what it asks the management server to do, and one result per id.
    /// </summary>
    public class BatchTests
    {
        private readonly Environment env = new Environment();
        private readonly MitService service = new MitService();

        private static Id[] Ids(params long[] ids)
        {
            return ids.Select(i => new Id { IdValue = i }).ToArray();
        }

        private static ImageId Image(long id)
        {
            return new ImageId { Id = new Id { IdValue = id }, Version = new Types.ImageVersion { Major = 1 } };
        }

        private static ManagementCvdInfo Cvd(long id, bool reference = false)
        {
            return new ManagementCvdInfo { PvdId = new PvdId(id), ContainerId = new ContainerId(id + 100), Reference = reference, MachineVersion = new ImageVersion(2, 0) };
        }

        /// <summary>
        /// The CVDs the server knows; a lookup returns those whose id it asks for.
        /// </summary>
        private void Cvds(params ManagementCvdInfo[] cvds)
        {
            Func<object[], object> lookup = a =>
            {
                var ids = ((object[])((PageProperties)a[0]).Filter.FilterDescriptions.Single().Value).Cast<long>();
                return FakeAdminApi.Page(cvds.Where(c => ids.Contains(c.PvdId.Id)).ToArray());
            };
            env.Admin.On("NextPvds", lookup).On("NextAllPvds", lookup);
        }

        private static string[] Faults(BatchResult result)
        {
            return result.results.Select(r => r.Success ? null : r.Fault.Message).ToArray();
        }

        private static IEnumerable<long> CvdIds(object list)
        {
            return ((IEnumerable<PvdId>)list).Select(p => p.Id);
        }

        [Fact]
        public void ArchiveSendsReferenceCvdsApart()
        {
            Cvds(Cvd(1), Cvd(2, true));
            env.Admin.On("ArchiveCvd", a => null).On("ArchiveReferenceCvd", a => null);

            var result = service.Cvd_Archive(Ids(1, 2, 3));

            Assert.Equal(new long[] { 1 }, CvdIds(env.Admin.Args("ArchiveCvd")[0]));
            Assert.Equal(new long[] { 2 }, CvdIds(env.Admin.Args("ArchiveReferenceCvd")[0]));
            Assert.Equal(new[] { null, null, "CVD 3 does not exist." }, Faults(result));
        }

        [Fact]
        public void DeleteReportsAFailedRemoval()
        {
            Cvds(Cvd(1), Cvd(2, true));
            env.Admin.On("RemovePvds", a => { throw new TimeoutException(); }).On("RemoveReferencePvds", a => new List<TaskInfo>());

            var result = service.Cvd_Delete(Ids(1, 2));

            Assert.Equal(new[] { "Failed to remove CVD 1.", null }, Faults(result));
        }

        [Fact]
        public void SyncUploadsFromEachDevice()
        {
            var archived = Cvd(2);
            archived.ContainerId = null;
            Cvds(Cvd(1), archived);
            env.Admin.On("ForceUpload", a => null);

            var result = service.Cvd_Sync(Ids(1, 2));

            Assert.Equal(101, ((ContainerId)env.Admin.Args("ForceUpload")[0]).Id);
            Assert.Equal(new[] { null, "The device of CVD 2 does not exist." }, Faults(result));
        }

        [Fact]
        public void RestartRestartsTheDevices()
        {
            Cvds(Cvd(1));
            env.Admin.On("GetContainers", a => new List<ContainerInfo> { new ContainerInfo { ContainerId = new ContainerId(101), PvdId = new PvdId(1) } })
                .On("RestartContainers", a => null);

            var result = service.Cvd_Restart(Ids(1));

            Assert.Equal(101, ((IList<ContainerId>)env.Admin.Args("RestartContainers")[0]).Single().Id);
            Assert.True(result.results.Single().Success);
        }

        [Fact]
        public void DisallowingNetworkFailsWhereTheDeviceStaysResumed()
        {
            Cvds(Cvd(1), Cvd(2));
            env.Admin.On("GetContainers", a => new List<ContainerInfo>())
                .On("AllowNetworkOperations", a => null)
                .On("GetContainerInfo", a => new ContainerInfo
                {
                    PvdId = new PvdId(((ContainerId)a[0]).Id - 100),
                    State = ((ContainerId)a[0]).Id == 101 ? (int)ContainerMode.ManuallySuspended : (int)ContainerMode.Resumed
                });

            var result = service.Cvd_AllowNetworkOperations(Ids(1, 2), false);

            Assert.False((bool)env.Admin.Args("AllowNetworkOperations")[1]);
            Assert.Equal(new[] { null, "Cannot change the network operations of CVD 2." }, Faults(result));
        }

        [Fact]
        public void AllowingNetworkLeavesAnAutoSuspendedDeviceOut()
        {
            Cvds(Cvd(1), Cvd(2));
            env.Admin.On("GetContainers", a => new List<ContainerInfo> { new ContainerInfo { ContainerId = new ContainerId(102), PvdId = new PvdId(2), State = (int)ContainerMode.AutoSuspended } })
                .On("AllowNetworkOperations", a => null)
                .On("GetContainerInfo", a => new ContainerInfo { PvdId = new PvdId(((ContainerId)a[0]).Id - 100), State = (int)ContainerMode.Resumed });

            var result = service.Cvd_AllowNetworkOperations(Ids(1, 2), true);

            Assert.Equal(new long[] { 101 }, ((IList<ContainerId>)env.Admin.Args("AllowNetworkOperations")[0]).Select(c => c.Id));
            Assert.Equal(new[] { null, "CVD 2 is automatically suspended." }, Faults(result));
        }

        [Fact]
        public void ApplyPolicySkipsCvdsThatHaveIt()
        {
            var policy = new PolicyIdentifier(3, new ImageVersion(1, 0));
            var onPolicy = Cvd(2);
            onPolicy.PolicyIdentifier = policy;
            var assigned = Cvd(1);
            Cvds(assigned, onPolicy);
            env.Admin.On("NextPolicies", a => FakeAdminApi.Page(new PolicyInfo { PolicyIdentifier = policy }))
                .On("AssignPolicy", a => { assigned.PolicyIdentifier = policy; return null; });

            var result = service.Cvd_ApplyPolicy(Ids(1, 2), Image(3));

            Assert.Equal(new long[] { 1 }, CvdIds(env.Admin.Args("AssignPolicy")[0]));
            Assert.Equal(new[] { null, "Policy 3-1.0 is already applied to CVD 2." }, Faults(result));
        }

        [Fact]
        public void AssignBaseLayerAfterValidation()
        {
            Cvds(Cvd(1), Cvd(2));
            var warning = new AssignmentCompatibilityValidationResult(2, "cvd2", "user", "model")
            {
                ValidationProblems = new[] { new ValidationProblem { Title = "disk too small" } }
            };
            env.Admin.On("GetBaseImage", a => new BaseImageInfo { BiIdentifier = (ImageIdentifier)a[0], LayerType = LayerType.Base })
                .On("ValidateLayersAssignment", a => new List<AssignmentCompatibilityValidationResult> { warning })
                .On("AssignBi", a => new TaskInfo { TaskId = new TaskId(9) })
                .On("NextAssignments", a => FakeAdminApi.Page(new AssignmentInfo { PvdId = new PvdId(1), Status = (int)AssignmentStatus.Rejected }));

            var result = service.Cvd_AssignBaseLayer(Ids(1, 2), Image(4), false);

            Assert.Equal(new long[] { 1 }, CvdIds(env.Admin.Args("AssignBi")[0]));
            Assert.Equal(9, env.Admin.Args("NextAssignments").OfType<PageProperties>().Single().Filter.FilterDescriptions.Single().Value);
            Assert.Equal(new[] { "Cannot assign the base layer to CVD 1. The assignment was rejected because the OS image is incompatible.", "disk too small" },
                Faults(result));
        }

        [Fact]
        public void AssignBaseLayerFailsEachCvdOfAFailedAssignCall()
        {
            Cvds(Cvd(1), Cvd(2, true));
            env.Admin.On("GetBaseImage", a => new BaseImageInfo { BiIdentifier = (ImageIdentifier)a[0], LayerType = LayerType.Base })
                .On("ValidateLayersAssignment", a => new List<AssignmentCompatibilityValidationResult>())
                .On("AssignBi", a => { throw new TimeoutException(); })
                .On("AssignBiToReference", a => new TaskInfo { TaskId = new TaskId(9) })
                .On("NextAssignments", a => FakeAdminApi.Page<AssignmentInfo>());

            var result = service.Cvd_AssignBaseLayer(Ids(1, 2), Image(4), false);

            Assert.Equal(new[] { "Cannot assign the base layer to CVD 1. ", null }, Faults(result));
        }

        [Fact]
        public void AssignBaseLayerRefusesAnAppLayer()
        {
            Cvds(Cvd(1));
            env.Admin.On("GetBaseImage", a => new BaseImageInfo { BiIdentifier = (ImageIdentifier)a[0], LayerType = LayerType.App });

            Assert.Throws<ArgumentException>(() => service.Cvd_AssignBaseLayer(Ids(1), Image(4), true));
        }

        [Fact]
        public void UpdateAppLayersNamesTheLayersThatDoNotExist()
        {
            Cvds(Cvd(1));
            env.Admin.On("NextBIs", a => FakeAdminApi.Page(new BaseImageInfo { BiIdentifier = new ImageIdentifier(5, new ImageVersion(1, 0)) }));

            var error = Assert.Throws<ArgumentException>(() => service.Cvd_UpdateAppLayer(Ids(1), new[] { Image(5), Image(6) }, new ImageId[0], true));
            Assert.Contains("6-1.0", error.Message);
            Assert.DoesNotContain("5-1.0", error.Message);
        }

        [Fact]
        public void UpdateAppLayers()
        {
            Cvds(Cvd(1));
            env.Admin.On("NextBIs", a => FakeAdminApi.Page(new BaseImageInfo { BiIdentifier = new ImageIdentifier(5, new ImageVersion(1, 0)) }))
                .On("ValidateLayersAssignment", a => new List<AssignmentCompatibilityValidationResult>())
                .On("UpdateAppLayers", a => new TaskInfo { TaskId = new TaskId(9) })
                .On("NextAssignments", a => FakeAdminApi.Page<AssignmentInfo>());

            var result = service.Cvd_UpdateAppLayerDownloadOnly(Ids(1), new[] { Image(5) }, new ImageId[0], true);

            var call = env.Admin.Args("UpdateAppLayers");
            Assert.Equal(5, ((IList<ImageIdentifier>)call[2]).Single().ID);
            Assert.True((bool)call[4]);
            Assert.True(result.results.Single().Success);
        }

        [Fact]
        public void UpdateAppLayersIsNotSentWhenTheValidationFails()
        {
            Cvds(Cvd(1));
            env.Admin.On("NextBIs", a => FakeAdminApi.Page(new BaseImageInfo { BiIdentifier = new ImageIdentifier(5, new ImageVersion(1, 0)) }))
                .On("ValidateLayersAssignment", a => { throw new TimeoutException(); })
                .On("UpdateAppLayers", a => new TaskInfo { TaskId = new TaskId(9) });

            Assert.Throws<TimeoutException>(() => service.Cvd_UpdateAppLayer(Ids(1), new[] { Image(5) }, new ImageId[0], true));
            Assert.Null(env.Admin.Args("UpdateAppLayers"));
        }

        [Fact]
        public void EnforceAllLayersLeavesReferenceCvdsOut()
        {
            var withLayers = Cvd(1);
            withLayers.ActualBaseImageIdentifier = new ImageIdentifier(4, new ImageVersion(1, 0));
            Cvds(withLayers, Cvd(2, true));
            env.Admin.On("ValidateBiEnforcement", a => new List<AssignmentCompatibilityValidationResult>())
                .On("EnforceAllLayers", a => new TaskInfo { TaskId = new TaskId(9) })
                .On("NextAssignments", a => FakeAdminApi.Page<AssignmentInfo>());

            var result = service.Cvd_EnforceAllLayers(Ids(1, 2), true, false);

            var call = env.Admin.Args("EnforceAllLayers");
            Assert.Equal(new long[] { 1 }, CvdIds(call[0]));
            Assert.True((bool)call[2]);
            Assert.Equal(new[] { null, "Cannot enforce layers on reference CVD 2." }, Faults(result));
        }

        [Fact]
        public void CreateNewCvdFromPendingDevices()
        {
            env.Admin.On("NextContainers", a => FakeAdminApi.Page(
                    new ContainerInfo { ContainerId = new ContainerId(5) },
                    new ContainerInfo { ContainerId = new ContainerId(6), PvdId = new PvdId(60) }))
                .On("GetPolicyInfo", a => new PolicyInfo { PolicyIdentifier = (PolicyIdentifier)a[0] })
                .On("AssignContainerToNewCvd", a => new List<CvdDevicePair> { new CvdDevicePair(new PvdId(50), new ContainerId(5)) });

            var result = service.PendingDevice_CreateNewCvd(Ids(5, 6), Image(3), null);

            Assert.Equal(5, ((IList<ContainerId>)env.Admin.Args("AssignContainerToNewCvd")[0]).Single().Id);
            Assert.Equal(50L, result.results[0].Result);
            Assert.Equal(new[] { null, "Device 6 is not a pending device." }, Faults(result));
        }

        [Fact]
        public void ProvisionPendingDevices()
        {
            env.Admin.On("NextContainers", a => FakeAdminApi.Page(new ContainerInfo { ContainerId = new ContainerId(5) }))
                .On("GetPolicyInfo", a => new PolicyInfo { PolicyIdentifier = (PolicyIdentifier)a[0] })
                .On("GetBaseImage", a => new BaseImageInfo { BiIdentifier = (ImageIdentifier)a[0], LayerType = LayerType.Base })
                .On("ValidateBiWithAppLayersProvisioning", a => new List<AssignmentCompatibilityValidationResult>())
                .On("BaseWithAppLayersProvisioning", a => null)
                .On("GetContainers", a => new List<ContainerInfo> { new ContainerInfo { ContainerId = new ContainerId(5), PvdId = new PvdId(50) } });
            var identity = new MachineIdentityInfo { DomainOrWorkgroupName = "WORKGROUP" };

            var result = service.PendingDevice_Provision(Ids(5), Image(3), Image(4), null, identity, null, false);

            var call = env.Admin.Args("BaseWithAppLayersProvisioning");
            Assert.Equal("WORKGROUP", ((DomainInfo)call[5]).DomainName);
            Assert.Equal(50L, result.results.Single().Result);
            Assert.Throws<ArgumentException>(() => service.PendingDevice_Provision(Ids(5), Image(3), Image(4), null, new MachineIdentityInfo(), null, false));
        }

        [Fact]
        public void MigrationOfKnownCvds()
        {
            Cvds(Cvd(1));
            env.Admin.On("ValidateMigration", a => new List<AssignmentCompatibilityValidationResult>())
                .On("Migrate", a => new TaskInfo { TaskId = new TaskId(9) })
                .On("NextAssignments", a => FakeAdminApi.Page<AssignmentInfo>());
            var identity = new MachineIdentityInfo { DomainMember = true, DomainOrWorkgroupName = "corp", User = "admin", Password = "pw" };

            var result = service.OsMigration_Begin(
                new[] { new MigrationTarget { CvdId = new Id { IdValue = 1 }, IdentityInfo = identity }, new MigrationTarget { CvdId = new Id { IdValue = 9 }, IdentityInfo = identity } },
                Image(4), null, false);

            var pair = ((IList<CvdIdDomainInfoPair>)env.Admin.Args("Migrate")[0]).Single();
            Assert.Equal(1, pair.PvdId.Id);
            Assert.Equal("pw", pair.DomainInfo.Password);
            Assert.Equal(new[] { null, "cvd 9 not exist" }, Faults(result));
        }

        [Fact]
        public void ApplyDownloadOnlyMigrationOfAssignedCvds()
        {
            env.Admin.On("NextAssignments", a => FakeAdminApi.Page(new AssignmentInfo { Id = 30, PvdId = new PvdId(1) }))
                .On("ApplyLayerDownloadAssignment", a => new List<TaskInfo> { new TaskInfo() });

            var result = service.OsMigration_ApplyDownloadOnlyMigration(Ids(1, 2));

            var sent = env.Admin.Calls.First(c => c.Key == "NextAssignments").Value.OfType<PageProperties>().Single().Filter.FilterExpressions.SelectMany(e => e.FilterDescriptions);
            Assert.Contains(sent, d => Equals(d.Value, (int)AssignmentType.MigrationBaseLayerDownloadOnly));
            Assert.Equal(new long[] { 30 }, (IEnumerable<long>)env.Admin.Args("ApplyLayerDownloadAssignment")[0]);
            Assert.Equal(new[] { null, "Cannot apply migration: CVD 2 has no download-only migration assigned." }, Faults(result));
        }

        [Fact]
        public void ApplyDownloadOnlyMigrationReportsARejectedApply()
        {
            env.Admin.On("NextAssignments", a => FakeAdminApi.Page(new AssignmentInfo { Id = 30, PvdId = new PvdId(1), Status = (int)AssignmentStatus.Rejected }))
                .On("ApplyLayerDownloadAssignment", a => new List<TaskInfo> { new TaskInfo() });

            var result = service.OsMigration_ApplyDownloadOnlyMigration(Ids(1));

            Assert.StartsWith("Cannot migrate CVD 1.", Faults(result).Single());
        }

        [Fact]
        public void ApplyDownloadOnlyAssignments()
        {
            env.Admin.On("NextAssignments", a => FakeAdminApi.Page(new AssignmentInfo { Id = 30 }))
                .On("ApplyLayerDownloadAssignment", a => new List<TaskInfo> { new TaskInfo() });

            var result = service.Assignment_ApplyDownloadOnly(Ids(30), true);

            var sent = env.Admin.Args("NextAssignments").OfType<PageProperties>().Single().Filter;
            Assert.Equal((int)ElementProperties.ASSIGNMENT_ID, sent.FilterExpressions.Last().FilterDescriptions.Single().Field);
            Assert.True((bool)env.Admin.Args("ApplyLayerDownloadAssignment")[1]);
            Assert.True(result.results.Single().Success);
        }

        [Fact]
        public void ApplyDownloadOnlyLeavesAnUnknownAssignmentFailed()
        {
            env.Admin.On("NextAssignments", a => FakeAdminApi.Page(new AssignmentInfo { Id = 30 }))
                .On("ApplyLayerDownloadAssignment", a => new List<TaskInfo> { new TaskInfo() });

            var result = service.Assignment_ApplyDownloadOnly(Ids(30, 31), false);

            Assert.Equal(new long[] { 30 }, (IEnumerable<long>)env.Admin.Args("ApplyLayerDownloadAssignment")[0]);
            Assert.Equal(new[] { null, "Assignment 31 does not exist." }, Faults(result));
        }
    }
}
