using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Management.RvmServer;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Web;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Xunit;

namespace Management.RvmServer.Tests
{
    /// <summary>
    /// The RVM logic with the real validations over the shipped mappings on SQLite.
    /// </summary>
    [Collection("RvmEnvironment")]
    public class SimpleValidationsTests : IDisposable
    {
        private readonly RvmDatabase database = new RvmDatabase();
        private readonly ICommonStorageOperations operations;
        private readonly IStorage storage;

        public SimpleValidationsTests()
        {
            operations = database.Operations;
            storage = database.Storage;
        }

        public void Dispose()
        {
            database.Dispose();
        }

        private T Stored<T>(T entity)
        {
            return database.Stored(entity);
        }

        private static ManagementServerFaultCode Refusal(Action request)
        {
            return Assert.Throws<FaultException<ManagementServerFaultCode>>(request).Detail;
        }

        [Fact]
        public void AnEntitlementIsCreatedOnlyUnderAFreeNameWithAKnownPolicyAndALiveRestriction()
        {
            var logic = (RvmApiLogic)RvmEnvironment.RvmApiLogic;
            Policy policy = Stored(new Policy { Name = "upload", PolicyId = 3, MajorVersion = 1, CreationDate = DateTime.UtcNow });
            RvmSourceVm vm = database.SourceVm("win10");
            Guid live = database.Restriction("standard", 7).Guid;
            Guid expired = storage.RunUpdate(s => operations.AddRvmRestriction(s, new RvmRestriction { Name = "old", ExpirationDate = DateTime.UtcNow.AddMinutes(-1) })).Guid;
            Func<string, PolicyIdentifier, Guid, RvmEntitlement> create = (name, policyIdentifier, restrictionId) =>
                logic.CreateEntitlement(null, vm.Guid, restrictionId, policyIdentifier, null, null, null, name, null, null, null, false, false, 0, 0);

            create("desks", policy.GetPolicyIdentifier(), live);

            const ServerEventMajorCode major = ServerEventMajorCode.RvmAddEntitlementManagement;
            Assert.Equal(ServerEventMinorCode.RVM_ENTITLEMENT_NAME_IS_EMPTY, Refusal(() => create(" ", null, live)).MinorCode);
            var taken = Refusal(() => create("desks", null, live));
            Assert.Equal(major, taken.MajorCode);
            Assert.Equal(ServerEventMinorCode.RVM_ENTITLEMENT_NAME_ALREADY_EXIST, taken.MinorCode);
            Assert.Equal(ServerEventMinorCode.NO_POLICY, Refusal(() => create("laptops", new PolicyIdentifier(4, new ImageVersion(1, 0)), live)).MinorCode);
            Assert.Equal(ServerEventMinorCode.RVM_RESTRICTION_EXPIRED, Refusal(() => create("laptops", null, expired)).MinorCode);
            RvmEntitlement stored = storage.RunQuery(s => s.CreateCriteria<RvmEntitlement>().List<RvmEntitlement>()).Single();
            Assert.Equal("upload", stored.UploadPolicy.Name);
            Assert.Equal(vm.Url, stored.Url);
        }

        [Fact]
        public void AnInstanceRegistersOnlyForAKnownUserAndEntitlementAndOnlyAKnownInstanceReportsItsStatus()
        {
            var logic = (RvmApiLogic)RvmEnvironment.RvmApiLogic;
            database.User("joe");
            Guid instanceId = Guid.NewGuid();

            Assert.Equal(ServerEventMinorCode.NO_USER_MATCHES, Refusal(() => logic.RegisterInstance("DOM\\ann", Guid.NewGuid(), instanceId)).MinorCode);
            var entitlement = Refusal(() => logic.RegisterInstance("DOM\\joe", Guid.NewGuid(), instanceId));
            Assert.Equal(ServerEventMajorCode.RvmRegisterManagement, entitlement.MajorCode);
            Assert.Equal(ServerEventMinorCode.NO_RVM_ENTITLEMENT_FOUND, entitlement.MinorCode);
            Assert.Equal(ServerEventMinorCode.GUID_CANNOT_BE_EMPTY, Refusal(() => logic.RegisterInstance("DOM\\joe", Guid.Empty, instanceId)).MinorCode);

            var unknown = Refusal(() => new RvmPublicApiLogic().UpdateInstanceStatus(instanceId, new RvmInstanceStatus { Mode = RvmInstanceState.Active }));
            Assert.Equal(ServerPublicApiEvents.RvmInstanceNotFound, unknown.MajorCode);
            Assert.Equal(ServerEventMinorCode.NO_RVM_INSTANCE_FOUND, unknown.MinorCode);
        }
    }
}
