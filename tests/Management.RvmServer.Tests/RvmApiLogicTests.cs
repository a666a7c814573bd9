using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Management.RvmServer;
using Moq;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Environments;
using Xunit;

namespace Management.RvmServer.Tests
{
    [Collection("RvmEnvironment")]
    public class RvmApiLogicTests : IDisposable
    {
        private readonly RvmDatabase database = new RvmDatabase();
        private readonly RvmApiLogic logic;

        /// <summary>
        /// The logic as the management server sets it up: RvmEnvironment from the server's common
        /// environment, over the database.
        /// </summary>
        public RvmApiLogicTests()
        {
            logic = (RvmApiLogic)RvmEnvironment.RvmApiLogic;
        }

        public void Dispose()
        {
            database.Dispose();
        }

        [Fact]
        public void AnEntitlementIsStoredAndHandedBackToItsUserWithoutItsLayersAndPolicy()
        {
            ActiveDirectoryEntity joe = database.User("joe");
            database.User("ann");
            RvmSourceVm vm = database.SourceVm("win10");
            RvmRestriction restriction = database.Restriction("standard", 7);
            Policy policy = database.Stored(new Policy { Name = "upload", PolicyId = 3, MajorVersion = 1, CreationDate = DateTime.UtcNow });
            var newcomer = new ActiveDirectoryEntity { ID = -1, Username = "ann" };

            RvmEntitlement created = logic.CreateEntitlement(new List<ActiveDirectoryEntity> { joe, newcomer }, vm.Guid, restriction.Guid, policy.GetPolicyIdentifier(),
                                                             null, null, new DomainInfo { DomainName = "DOM", OU = "OU=Desks" }, "desks", null, null, null, false, true, 0, 0);

            RvmEntitlement read = logic.GetEntitlement(created.Guid);
            Assert.Equal("desks", read.Name);
            Assert.Equal("win10", read.SourceVm.Name);
            Assert.Equal("standard", read.Restriction.Name);
            Assert.Equal("OU=Desks", read.DomainInfo.OU);
            Assert.Equal(new[] { "ann", "joe" }, read.ADEntities.Select(e => e.Username).OrderBy(n => n).ToArray());
            Assert.Null(read.UploadPolicy);
            Assert.Null(read.AppLayers);
            Assert.Equal("upload", database.Storage.RunQuery(s => database.Operations.GetRvmEntitlement(s, created.Guid)).UploadPolicy.Name);

            RvmEntitlement forJoe = logic.GetEntitlementForUser("DOM\\joe", vm.Guid);
            Assert.Equal(created.ID, forJoe.ID);
            Assert.Null(forJoe.BaseImage);
            var unknownVm = Assert.Throws<FaultException<ManagementServerFaultCode>>(() => logic.GetEntitlementForUser("joe", Guid.NewGuid())).Detail;
            Assert.Equal(ServerEventMinorCode.NO_RVM_SOURCE_VM, unknownVm.MinorCode);
        }

        [Fact]
        public void ARestrictionIsDeletedOnlyOnceNoEntitlementHoldsIt()
        {
            ActiveDirectoryEntity joe = database.User("joe");
            RvmSourceVm vm = database.SourceVm("win10");
            RvmRestriction restriction = database.Restriction("standard", 7);
            RvmEntitlement created = logic.CreateEntitlement(new List<ActiveDirectoryEntity> { joe }, vm.Guid, restriction.Guid, null,
                                                             null, null, new DomainInfo(), "desks", null, null, null, false, true, 0, 0);

            var inUse = Assert.Throws<FaultException<ManagementServerFaultCode>>(() => logic.DeleteRestrictions(new List<Guid> { restriction.Guid })).Detail;
            logic.DeleteEntitlements(new List<Guid> { created.Guid });
            logic.DeleteRestrictions(new List<Guid> { restriction.Guid });

            Assert.Equal(ServerEventMajorCode.RvmRemoveRestrictionManagement, inUse.MajorCode);
            Assert.Equal(ServerEventMinorCode.RVM_RESTRICTION_IN_USE, inUse.MinorCode);
            Assert.Null(database.Storage.RunQuery(s => database.Operations.GetRvmEntitlement(s, created.Guid)));
            Assert.Null(database.Storage.RunQuery(s => database.Operations.GetRvmRestriction(s, restriction.Guid)));
        }

        /// <summary>
        /// RvmApiLogic.GetUserEntitlemnets lists the user's own entitlements with these queries, and
        /// those of the groups the domain says he is in by their SIDs; Mono has no domain lookup.
        /// </summary>
        [Fact]
        public void AUsersSourceVmsAreHisOwnEntitlementsAndThoseOfHisGroups()
        {
            ActiveDirectoryEntity joe = database.User("joe");
            ActiveDirectoryEntity ann = database.User("ann");
            ActiveDirectoryEntity group = database.Stored(new ActiveDirectoryEntity { Name = "staff", Username = "joe", Sid = "S-1-5-32", IsGroup = true });
            RvmRestriction restriction = database.Restriction("standard", 7);
            RvmSourceVm win10 = database.SourceVm("win10");
            RvmSourceVm win7 = database.SourceVm("win7");
            RvmEntitlement old = database.Storage.RunUpdate(s =>
            {
                database.Operations.AddRvmEntitlement(s, new[] { joe, ann }, win10, restriction, null, null, null, null, "desks", null, null, null, false, true, 0, 0);
                return database.Operations.AddRvmEntitlement(s, new[] { ann, group }, win7, restriction, null, null, null, null, "old", null, null, null, false, true, 0, 0);
            });

            IList<RvmEntitlement> joes = database.Storage.RunQuery(s => database.Operations.GetSourceVmsForUser(s, "joe"));

            Assert.Equal("win10", joes.Single().SourceVm.Name);
            Assert.Equal("desks", database.Storage.RunQuery(s => database.Operations.GetSourceVmsForUser(s, joe.ID)).Single().Name);
            Assert.Equal(new[] { "desks", "old" }, database.Storage.RunQuery(s => database.Operations.GetSourceVmsForUser(s, "ann")).Select(e => e.Name).OrderBy(n => n).ToArray());
            IDictionary<string, IList<long>> groups = database.Storage.RunQuery(s => database.Operations.GetGroupsEntitlements(s, win7.ID));
            Assert.Equal(new[] { old.ID }, groups["S-1-5-32"]);
            Assert.Empty(database.Storage.RunQuery(s => database.Operations.GetGroupsEntitlements(s, win10.ID)));
            Assert.Equal("win7", database.Storage.RunQuery(s => database.Operations.GetRvmEntitlements(s, groups["S-1-5-32"])).Single().SourceVm.Name);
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

        [Fact]
        public void TheDirectoryCacheLooksTheDomainUpThroughRootDseWhenTheSnapinVersionCheckIsOverridden()
        {
            var server = new Mock<IServerCommonEnvironment>();
            server.Setup(e => e.Storage).Returns(database.Storage);
            server.Setup(e => e.CommonStorageOperations).Returns(database.Operations);
            var config = new CustomizableConfigProvider();
            config.SetConfigString(ConfigParameter.OverrideManagementSnapinVersionCheck, "true");
            var hierarchy = (Hierarchy)LogManager.GetRepository(typeof(ActiveDirectoryCache).Assembly);
            var logger = (Logger)hierarchy.GetLogger(typeof(ActiveDirectoryCache).FullName);
            var log = new MemoryAppender();
            bool configured = hierarchy.Configured;
            logger.AddAppender(log);
            logger.Level = Level.Debug;
            hierarchy.Configured = true;
            ConfigEnvironment.SetProvider(config);
            try
            {
                new ActiveDirectoryCache(server.Object).Run();
            }
            finally
            {
                ConfigEnvironment.SetProvider(new CustomizableConfigProvider());
                logger.RemoveAppender(log);
                hierarchy.Configured = configured;
            }

            Assert.Contains("Using LDAP uri: LDAP://RootDSE", log.GetEvents().Select(e => e.RenderedMessage));
        }
    }
}
