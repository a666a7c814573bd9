using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Management.RvmServer;
using Moq;
using NHibernate;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Xunit;

namespace Management.RvmServer.Tests
{
    [Collection("RvmEnvironment")]
    public class RvmApiLogicTests
    {
        private static readonly Guid VmId = Guid.NewGuid();
        private readonly Mock<ICommonStorageOperations> operations = new Mock<ICommonStorageOperations>();
        private readonly Mock<ISimpleValidations> validations = new Mock<ISimpleValidations>();
        private readonly RvmApiLogic logic;

        /// <summary>
        /// The logic as the management server sets it up: RvmEnvironment from the server's common
        /// environment, with the database standing in.
        /// </summary>
        public RvmApiLogicTests()
        {
            var storage = new Mock<IStorage>();
            storage.Setup(s => s.RunUpdate(It.IsAny<Func<ISession, RvmEntitlement>>())).Returns((Func<ISession, RvmEntitlement> update) => update(null));
            var environment = new Mock<IServerCommonEnvironment>();
            environment.Setup(e => e.Storage).Returns(storage.Object);
            environment.Setup(e => e.CommonStorageOperations).Returns(operations.Object);
            environment.Setup(e => e.SimpleValidations).Returns(validations.Object);
            ManagementEnvironment.SetProvider(new Mock<IManagementEnvironment>().Object);
            RvmEnvironment.SetProvider(new RealRvmEnvironmentProvider(environment.Object));
            logic = (RvmApiLogic)RvmEnvironment.RvmApiLogic;
        }

        [Fact]
        public void AUsersDirectEntitlementForAVmIsHandedOutWithoutItsLayersAndPolicy()
        {
            var joe = new ActiveDirectoryEntity { ID = 5, Name = "joe" };
            validations.Setup(v => v.ValidateUserByUsernameIsInActiveDirectory("joe", ServerEventMajorCode.GetRvmEntitlementForUserManagement)).Returns(joe);
            operations.Setup(o => o.GetEntitlementForUser(null, 5L, VmId)).Returns(new RvmEntitlement
                {
                    Name = "desk", BaseImage = new BaseImage(), AppLayers = new List<BaseImage> { new BaseImage() }, UploadPolicy = new Policy()
                });

            RvmEntitlement entitlement = logic.GetEntitlementForUser("DOM\\joe", VmId);

            Assert.Equal("desk", entitlement.Name);
            Assert.Null(entitlement.BaseImage);
            Assert.Null(entitlement.AppLayers);
            Assert.Null(entitlement.UploadPolicy);
            validations.Verify(v => v.ValidateSourceVmExists(VmId, ServerEventMajorCode.GetRvmEntitlementForUserManagement));
        }

        [Fact]
        public void ARefusedValidationStopsTheLookup()
        {
            var fault = new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(ServerEventMajorCode.GetRvmEntitlementForUserManagement, ServerEventMinorCode.NO_RVM_SOURCE_VM));
            validations.Setup(v => v.ValidateSourceVmExists(VmId, It.IsAny<ServerEventMajorCode>())).Throws(fault);

            Assert.Same(fault, Assert.Throws<FaultException<ManagementServerFaultCode>>(() => logic.GetEntitlementForUser("joe", VmId)));
            operations.Verify(o => o.GetEntitlementForUser(It.IsAny<ISession>(), It.IsAny<long>(), It.IsAny<Guid>()), Times.Never());
        }

        [Fact]
        public void AMachineNameTakesTheNextFreeNumberAndShortensTheUserNameToFifteenCharacters()
        {
            Func<string, IEnumerable<string>> existing = filter => new[] { "JOHN-1", "JOHN-2", "JOHNSMITHERSO-7", "OTHER-9" };

            Assert.Equal("JOHN-3", RvmApiLogic.GenerateIncrementalNumberMachineName(existing, "{username}-{n}", "JOHN", 15));
            Assert.Equal("JOHNSMITHERS-1", RvmApiLogic.GenerateIncrementalNumberMachineName(existing, "{username}-{n}", "JOHNSMITHERS", 15));
            string longName = RvmApiLogic.GenerateIncrementalNumberMachineName(existing, "{username}-{n}", "JOHNSMITHERSONS", 15);
            Assert.Equal("JOHNSMITHERSO-8", longName);
            Assert.Equal("John-Smith", RvmApiLogic.GenerateUserName("John Smith.", 10));
        }

        [Fact]
        public void AnEntitlementReachedThroughSeveralGroupsAndDirectlyIsListedOnce()
        {
            var viaGroup = new RvmEntitlement { ID = 1, Name = "group" };
            var merged = RvmApiLogic.RemoveDuplicateEntitlements(new[] { viaGroup, new RvmEntitlement { ID = 1 } },
                                                                 new[] { new RvmEntitlement { ID = 1, Name = "direct" }, new RvmEntitlement { ID = 2 } });

            Assert.Equal(new long[] { 1, 2 }, merged.Select(e => e.ID).OrderBy(i => i).ToArray());
            Assert.Same(viaGroup, merged.Single(e => e.ID == 1));
        }

        [Fact]
        public void TheDirectoryCacheFindsGroupsGoneAndGroupsNew()
        {
            var cache = new ActiveDirectoryCache(new Mock<IServerCommonEnvironment>().Object);
            var stored = new List<ActiveDirectoryEntity> { new ActiveDirectoryEntity { ID = 1 }, new ActiveDirectoryEntity { ID = 2 } };
            var read = new List<ActiveDirectoryEntity> { new ActiveDirectoryEntity { ID = 2 }, new ActiveDirectoryEntity { ID = 3 } };

            Assert.Equal(new long[] { 1 }, cache.GetNotExistGroups(read, stored).Select(g => g.ID).ToArray());
            Assert.Equal(new long[] { 3 }, cache.GetMissingGroups(read, stored).Select(g => g.ID).ToArray());
            Assert.Empty(cache.GetMissingGroups(read, null));
        }
    }
}
