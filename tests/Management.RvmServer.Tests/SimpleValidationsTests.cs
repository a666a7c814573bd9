using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Management.RvmServer;
using Moq;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Engine;
using NHibernate.Tool.hbm2ddl;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Web;
using Ralsalia.Management.Common;
using Ralsalia.Management.Server;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Xunit;

namespace Management.RvmServer.Tests
{
    /// <summary>
    /// The RVM logic with the real validations, as the management server (029) joins them: its
    /// common environment under RealRvmEnvironmentProvider, over the shipped mappings on a SQLite
    /// file. The RVM tables have no mapping, so their storage operations answer from a mock.
    /// </summary>
    [Collection("RvmEnvironment")]
    public class SimpleValidationsTests : IDisposable
    {
        /// <summary>
        /// Mono's own SQLite provider, loaded by name as NHibernate loads its drivers; it runs the
        /// several queries of one multi-criteria in one command.
        /// </summary>
        public class SqliteDriver : ReflectionBasedDriver
        {
            public SqliteDriver()
                : base("Mono.Data.Sqlite", "Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756",
                    "Mono.Data.Sqlite.SqliteConnection", "Mono.Data.Sqlite.SqliteCommand")
            {
            }

            public override bool UseNamedPrefixInSql => true;
            public override bool UseNamedPrefixInParameter => true;
            public override string NamedPrefix => "@";
            public override bool SupportsMultipleOpenReaders => false;
            public override bool SupportsMultipleQueries => true;

            public override IResultSetsCommand GetResultSetsCommand(ISessionImplementor session)
            {
                return new BasicResultSetsCommand(session);
            }
        }

        private class FactoryProvider : ISessionFactoryProvider
        {
            public ISessionFactory Factory;

            public ISessionFactory GetSessionFactory()
            {
                return Factory;
            }
        }

        /// <summary>
        /// The storage operations, with the RVM ones handed to the mock.
        /// </summary>
        public class StorageOperations : CommonStorageOperations, ICommonStorageOperations
        {
            public readonly Mock<ICommonStorageOperations> Rvm = new Mock<ICommonStorageOperations>();

            public new RvmEntitlement GetRvmEntitlementByName(ISession session, string entitlementName, string oldEntitlementName) => Rvm.Object.GetRvmEntitlementByName(session, entitlementName, oldEntitlementName);
            public new RvmEntitlement GetRvmEntitlement(ISession session, Guid entitlementId) => Rvm.Object.GetRvmEntitlement(session, entitlementId);
            public new RvmRestriction GetRvmRestriction(ISession session, Guid restrictionId) => Rvm.Object.GetRvmRestriction(session, restrictionId);
            public new RvmSourceVm GetSourceVm(ISession session, Guid sourceVmId) => Rvm.Object.GetSourceVm(session, sourceVmId);
            public new RvmInstance GetInstance(ISession session, Guid instanceGuid) => Rvm.Object.GetInstance(session, instanceGuid);
            public new void ClientUpdateInstanceStatus(ISession session, Guid id, RvmInstanceStatus status) => Rvm.Object.ClientUpdateInstanceStatus(session, id, status);

            public new RvmEntitlement AddRvmEntitlement(ISession session, IList<ActiveDirectoryEntity> adEntities, RvmSourceVm sourceVm, RvmRestriction restriction, Policy policy,
                                                        BaseImage baseLayer, IList<BaseImage> appLayers, DomainInfo domainInfo, string name, string url, string policyNames,
                                                        string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd)
            {
                return Rvm.Object.AddRvmEntitlement(session, adEntities, sourceVm, restriction, policy, baseLayer, appLayers, domainInfo, name, url, policyNames,
                                                    certTemplate, rootCaCerts, reuse, macAddressRangeStart, macAddressRangeEnd);
            }
        }

        private static readonly Guid VmId = Guid.NewGuid();
        private static readonly Guid RestrictionId = Guid.NewGuid();
        private readonly string file = Path.GetTempFileName();
        private readonly StorageOperations operations = new StorageOperations();
        private readonly IStorage storage;
        private readonly RvmRestriction restriction = new RvmRestriction { Name = "standard", ExpirationDate = DateTime.UtcNow.AddDays(1) };

        public SimpleValidationsTests()
        {
            var configuration = new Configuration();
            configuration.DataBaseIntegration(db =>
            {
                db.Dialect<SQLiteDialect>();
                db.Driver<SqliteDriver>();
                db.ConnectionString = "Data Source=" + file;
            });
            configuration.AddAssembly(typeof(ServerStorage).Assembly);
            var provider = new FactoryProvider { Factory = configuration.BuildSessionFactory() };
            using (ISession session = provider.Factory.OpenSession())
            {
                new SchemaExport(configuration).Execute(false, true, false, session.Connection, null);
            }
            storage = new ServerStorage(new BasicEventLogger(EventSource.Server, "test"), provider, new ServerStorage.DeadlockRetryChecker());
            var database = new Mock<IDatabaseEnvironment>();
            database.Setup(d => d.Storage).Returns(storage);
            database.Setup(d => d.CommonStorageOperations).Returns(operations);
            database.Setup(d => d.ManagementStorageOperations).Returns(new ManagementStorageOperations(operations, database.Object));
            database.Setup(d => d.EventLogger).Returns(new DatabaseEventLogger(storage, operations, EventSource.Server, "test"));
            var environment = new ManagementServiceCommonEnvironment(database.Object, null, null, 1, null);
            ManagementEnvironment.SetProvider(new Mock<IManagementEnvironment>().Object);
            RvmEnvironment.SetProvider(new RealRvmEnvironmentProvider(environment));

            operations.Rvm.Setup(o => o.GetRvmRestriction(It.IsAny<ISession>(), RestrictionId)).Returns(restriction);
            operations.Rvm.Setup(o => o.GetSourceVm(It.IsAny<ISession>(), VmId)).Returns(new RvmSourceVm { Guid = VmId, Name = "win10" });
        }

        public void Dispose()
        {
            File.Delete(file);
        }

        private T Stored<T>(T entity)
        {
            storage.RunUpdate(s => s.Save(entity));
            return entity;
        }

        private static ManagementServerFaultCode Refusal(Action request)
        {
            return Assert.Throws<FaultException<ManagementServerFaultCode>>(request).Detail;
        }

        [Fact]
        public void AMissingCvdOrOneOfTheWrongTypeIsRefusedAndAListGoesOnWithoutIt()
        {
            ISimpleValidations validate = RvmEnvironment.SimpleValidations;
            Pvd desk = Stored(new Pvd { Name = "desk" });
            Pvd gold = Stored(new Pvd { Name = "gold", Reference = true });
            var requested = new List<PvdId> { desk.PvdId, gold.PvdId };
            IList<Pvd> cvds = storage.RunQuery(s => operations.GetCvds(s, requested));

            validate.ValidateCvdsExists(requested, cvds, ServerEventMajorCode.ARCHIVE_FAILED);
            validate.ValidateCvdIsNotReference(cvds.Single(c => c.Name == "desk"), ServerEventMajorCode.ARCHIVE_FAILED);

            var missing = Refusal(() => validate.ValidateCvdsExists(new List<PvdId> { desk.PvdId, new PvdId(99) }, cvds, ServerEventMajorCode.ARCHIVE_FAILED));
            Assert.Equal(ServerEventMajorCode.ARCHIVE_FAILED, missing.MajorCode);
            Assert.Equal(ServerEventMinorCode.NO_CVD, missing.MinorCode);
            Assert.Equal(new[] { "99" }, missing.Parameters);
            var reference = Refusal(() => validate.ValidateCvdIsNotReference(cvds.Single(c => c.Name == "gold"), ServerEventMajorCode.ARCHIVE_FAILED));
            Assert.Equal(ServerEventMinorCode.REFERENCE_CVD, reference.MinorCode);
            Assert.Equal(gold.PvdId.Id, reference.CvdId);

            Assert.Equal(new[] { "desk" }, validate.ValidateCvdsOfType(cvds, false, 2, ServerEventMajorCode.ARCHIVE_FAILED).Select(c => c.Name));
            Event reported = storage.RunQuery(s => s.CreateCriteria(typeof(Event)).List<Event>()).Single();
            Assert.Equal(gold.PvdId, reported.CvdId);
            Assert.Equal(ServerEventMinorCode.REFERENCE_CVD,
                         Refusal(() => validate.ValidateCvdsOfType(new List<Pvd> { gold }, false, 1, ServerEventMajorCode.ARCHIVE_FAILED)).MinorCode);
        }

        [Fact]
        public void AnEntitlementIsCreatedOnlyUnderAFreeNameWithAKnownPolicyAndALiveRestriction()
        {
            var logic = (RvmApiLogic)RvmEnvironment.RvmApiLogic;
            Policy policy = Stored(new Policy { Name = "upload", PolicyId = 3, MajorVersion = 1, CreationDate = DateTime.UtcNow });
            operations.Rvm.Setup(o => o.GetRvmEntitlementByName(It.IsAny<ISession>(), "taken", null)).Returns(new RvmEntitlement { Name = "taken" });
            Func<string, PolicyIdentifier, RvmEntitlement> create = (name, policyIdentifier) =>
                logic.CreateEntitlement(null, VmId, RestrictionId, policyIdentifier, null, null, null, name, null, null, null, false, false, 0, 0);

            create("desks", policy.GetPolicyIdentifier());

            operations.Rvm.Verify(o => o.AddRvmEntitlement(It.IsAny<ISession>(), null, It.Is<RvmSourceVm>(vm => vm.Guid == VmId), restriction,
                It.Is<Policy>(p => p.Name == "upload"), null, null, null, "desks", null, null, null, false, false, 0, 0));
            const ServerEventMajorCode major = ServerEventMajorCode.RvmAddEntitlementManagement;
            Assert.Equal(ServerEventMinorCode.RVM_ENTITLEMENT_NAME_IS_EMPTY, Refusal(() => create(" ", null)).MinorCode);
            var taken = Refusal(() => create("taken", null));
            Assert.Equal(major, taken.MajorCode);
            Assert.Equal(ServerEventMinorCode.RVM_ENTITLEMENT_NAME_ALREADY_EXIST, taken.MinorCode);
            Assert.Equal(ServerEventMinorCode.NO_POLICY, Refusal(() => create("laptops", new PolicyIdentifier(4, new ImageVersion(1, 0)))).MinorCode);
            restriction.ExpirationDate = DateTime.UtcNow.AddMinutes(-1);
            Assert.Equal(ServerEventMinorCode.RVM_RESTRICTION_EXPIRED, Refusal(() => create("laptops", null)).MinorCode);
            operations.Rvm.Verify(o => o.AddRvmEntitlement(It.IsAny<ISession>(), It.IsAny<IList<ActiveDirectoryEntity>>(), It.IsAny<RvmSourceVm>(), It.IsAny<RvmRestriction>(),
                It.IsAny<Policy>(), It.IsAny<BaseImage>(), It.IsAny<IList<BaseImage>>(), It.IsAny<DomainInfo>(), It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string>(),
                It.IsAny<string>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<long>(), It.IsAny<long>()), Times.Once());
        }

        [Fact]
        public void AnInstanceRegistersOnlyForAKnownUserAndEntitlementAndOnlyAKnownInstanceReportsItsStatus()
        {
            var logic = (RvmApiLogic)RvmEnvironment.RvmApiLogic;
            Stored(new ActiveDirectoryEntity { Name = "Joe", Username = "joe", Sid = "S-1-5-21-7", DomainName = "DOM" });
            Guid instanceId = Guid.NewGuid();

            Assert.Equal(ServerEventMinorCode.NO_USER_MATCHES, Refusal(() => logic.RegisterInstance("DOM\\ann", Guid.NewGuid(), instanceId)).MinorCode);
            var entitlement = Refusal(() => logic.RegisterInstance("DOM\\joe", Guid.NewGuid(), instanceId));
            Assert.Equal(ServerEventMajorCode.RvmRegisterManagement, entitlement.MajorCode);
            Assert.Equal(ServerEventMinorCode.NO_RVM_ENTITLEMENT_FOUND, entitlement.MinorCode);
            Assert.Equal(ServerEventMinorCode.GUID_CANNOT_BE_EMPTY, Refusal(() => logic.RegisterInstance("DOM\\joe", Guid.Empty, instanceId)).MinorCode);

            var publicLogic = new RvmPublicApiLogic();
            var unknown = Refusal(() => publicLogic.UpdateInstanceStatus(instanceId, new RvmInstanceStatus { Mode = RvmInstanceState.Active }));
            Assert.Equal(ServerPublicApiEvents.RvmInstanceNotFound, unknown.MajorCode);
            Assert.Equal(ServerEventMinorCode.NO_RVM_INSTANCE_FOUND, unknown.MinorCode);
            operations.Rvm.Setup(o => o.GetInstance(It.IsAny<ISession>(), instanceId))
                      .Returns(() => new RvmInstance { Guid = instanceId, Status = new RvmInstanceStatus { Mode = RvmInstanceState.Active } });
            publicLogic.UpdateInstanceStatus(instanceId, new RvmInstanceStatus { Mode = RvmInstanceState.Downloading });
            operations.Rvm.Verify(o => o.ClientUpdateInstanceStatus(It.IsAny<ISession>(), instanceId, It.Is<RvmInstanceStatus>(s => s.Mode == RvmInstanceState.Downloading)));
        }
    }
}
