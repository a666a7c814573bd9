using System;
using System.Collections.Generic;
using Management.RvmServer;
using Moq;
using NHibernate;
using Ralsalia.Common.Web;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Xunit;

namespace Management.RvmServer.Tests
{
    [Collection("RvmEnvironment")]
    public class RvmPublicApiLogicTests
    {
        private static readonly Guid VmId = Guid.NewGuid();
        private readonly Mock<ICommonStorageOperations> operations = new Mock<ICommonStorageOperations>();
        private readonly Mock<ISimpleValidations> validations = new Mock<ISimpleValidations>();
        private readonly IList<Certificate> certificates = new List<Certificate> { new Certificate() };
        private readonly RvmPublicApiLogic logic;

        /// <summary>
        /// The public API's logic as PublishServer creates it, over RvmEnvironment, with the database standing in.
        /// </summary>
        public RvmPublicApiLogicTests()
        {
            var storage = new Mock<IStorage>();
            storage.Setup(s => s.RunQuery(It.IsAny<Func<ISession, It.IsAnyType>>()))
                   .Returns(new InvocationFunc(call => ((Delegate)call.Arguments[0]).DynamicInvoke((ISession)null)));
            storage.Setup(s => s.RunUpdate(It.IsAny<Action<ISession>>())).Callback((Action<ISession> update) => update(null));
            operations.Setup(o => o.GetAllCertificates(null)).Returns(certificates);
            operations.Setup(o => o.GetUsbRestrictions<RvmUsbInstanceRestriction>(null, It.IsAny<long>())).Returns(new List<RvmUsbInstanceRestriction>());
            var environment = new Mock<IServerCommonEnvironment>();
            environment.Setup(e => e.Storage).Returns(storage.Object);
            environment.Setup(e => e.CommonStorageOperations).Returns(operations.Object);
            environment.Setup(e => e.SimpleValidations).Returns(validations.Object);
            RvmEnvironment.SetProvider(new RealRvmEnvironmentProvider(environment.Object));
            logic = new RvmPublicApiLogic();
        }

        private RvmInstance Instance(RvmInstanceState mode)
        {
            var instance = new RvmInstance { ID = 7, Status = new RvmInstanceStatus { Mode = mode } };
            operations.Setup(o => o.GetInstance(null, VmId)).Returns(instance);
            validations.Setup(v => v.ValidateInstanceExist(VmId, ServerPublicApiEvents.RvmInstanceNotFound)).Returns(instance);
            return instance;
        }

        [Fact]
        public void AnActiveInstanceGetsItsRestrictionWithTheServersCertificatesAndItsSyncIsRecorded()
        {
            var instance = Instance(RvmInstanceState.Active);
            operations.Setup(o => o.GetRvmRestrictionForInstance(null, VmId, null)).Returns(new RvmRestrictionSettings());

            RvmRestrictionSettings restriction = logic.GetRvmRestrictionForInstance(VmId, null);

            Assert.Same(certificates, restriction.Certificates);
            Assert.False(restriction.Revoked);
            Assert.NotEmpty(restriction.UsbRestrictions);
            operations.Verify(o => o.UpdateInstanceLastSync(null, instance));
        }

        [Fact]
        public void AnInstanceTheServerDoesNotKnowGetsTheDefaultRestrictionsRevoked()
        {
            RvmRestrictionSettings restriction = logic.GetRvmRestrictionForInstance(VmId, null);

            Assert.True(restriction.Revoked);
            Assert.Same(certificates, restriction.Certificates);
            Assert.False(RvmDefultRestrictions.DefultRestrictions.RestrictionSettings.Revoked);
        }

        [Fact]
        public void AnInstanceThatNeedsAttentionIsSentItsRestrictionRevoked()
        {
            Instance(RvmInstanceState.NeedsAttention);
            operations.Setup(o => o.GetRvmRestrictionForInstance(null, VmId, null)).Returns(new RvmRestrictionSettings());

            Assert.True(logic.GetRvmRestrictionForInstance(VmId, null).Revoked);
        }

        [Fact]
        public void AClientsStatusIsStoredButNeedsDownloadKeepsThePreviousOne()
        {
            Instance(RvmInstanceState.Active);
            var status = new RvmInstanceStatus { Mode = RvmInstanceState.Downloading };
            logic.UpdateInstanceStatus(VmId, status);
            operations.Verify(o => o.ClientUpdateInstanceStatus(null, VmId, It.Is<RvmInstanceStatus>(s => s.Mode == RvmInstanceState.Downloading)));
            validations.Verify(v => v.ValidateInstanceNotArchived(VmId, ServerPublicApiEvents.RvmInstanceNotFound));

            logic.UpdateInstanceStatus(VmId, new RvmInstanceStatus { Mode = RvmInstanceState.Needs_Download });
            operations.Verify(o => o.ClientUpdateInstanceStatus(null, VmId, It.Is<RvmInstanceStatus>(s => s.Mode == RvmInstanceState.Active)));
        }

        [Fact]
        public void ARetiredOrUploadedInstanceKeepsItsStatus()
        {
            foreach (var mode in new[] { RvmInstanceState.Retired, RvmInstanceState.UploadSucceed, RvmInstanceState.RetireCancelling })
            {
                Instance(mode);
                logic.UpdateInstanceStatus(VmId, new RvmInstanceStatus { Mode = RvmInstanceState.Active });
            }

            operations.Verify(o => o.ClientUpdateInstanceStatus(It.IsAny<ISession>(), It.IsAny<Guid>(), It.IsAny<RvmInstanceStatus>()), Times.Never());
        }
    }
}
