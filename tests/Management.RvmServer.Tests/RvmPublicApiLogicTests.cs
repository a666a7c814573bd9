using System;
using System.Linq;
using Management.RvmServer;
using Ralsalia.Common.Web;
using Ralsalia.Management.Common;
using Xunit;

namespace Management.RvmServer.Tests
{
    [Collection("RvmEnvironment")]
    public class RvmPublicApiLogicTests : IDisposable
    {
        private readonly RvmDatabase database = new RvmDatabase();
        private readonly Certificate certificate;
        private readonly RvmPublicApiLogic logic;

        /// <summary>
        /// The public API's logic as PublishServer creates it, over RvmEnvironment and the database,
        /// which holds the server's one certificate.
        /// </summary>
        public RvmPublicApiLogicTests()
        {
            certificate = database.Stored(new Certificate { Name = "server", Thumbprint = "AB12" });
            logic = new RvmPublicApiLogic();
        }

        public void Dispose()
        {
            database.Dispose();
        }

        private RvmInstance Stored(Guid instanceId)
        {
            return database.Storage.RunQuery(s => database.Operations.GetInstance(s, instanceId));
        }

        [Fact]
        public void ARegisteredInstanceGetsItsRestrictionWithTheServersCertificatesAndItsSyncIsRecorded()
        {
            RvmInstance instance = database.Registered(RvmInstanceState.PendingExpired);
            DateTime before = DateTime.UtcNow;

            RvmRestrictionSettings restriction = logic.GetRvmRestrictionForInstance(instance.Guid, null);

            Assert.Equal(7, restriction.CacheLifetime);
            Assert.Equal("AB12", restriction.Certificates.Single().Thumbprint);
            Assert.False(restriction.Revoked);
            Assert.Contains(restriction.UsbRestrictions, usb => usb.ClassId == 8 && usb.Allow == false);
            RvmInstance synced = Stored(instance.Guid);
            Assert.Equal(RvmInstanceState.Active, synced.Status.Mode);
            Assert.True(synced.LastSync >= before.AddSeconds(-1));
            Assert.True(synced.CacheExpirationDate > before.AddDays(6));
            Assert.Null(logic.GetRvmRestrictionForInstance(instance.Guid, DateTime.UtcNow.AddDays(1)));
        }

        [Fact]
        public void AnInstanceTheServerDoesNotKnowGetsTheDefaultRestrictionsRevoked()
        {
            RvmRestrictionSettings restriction = logic.GetRvmRestrictionForInstance(Guid.NewGuid(), null);

            Assert.True(restriction.Revoked);
            Assert.Equal(certificate.Thumbprint, restriction.Certificates.Single().Thumbprint);
            Assert.False(RvmDefultRestrictions.DefultRestrictions.RestrictionSettings.Revoked);
        }

        [Fact]
        public void AnInstanceThatNeedsAttentionIsSentItsRestrictionRevoked()
        {
            RvmInstance instance = database.Registered(RvmInstanceState.NeedsAttention);

            Assert.True(logic.GetRvmRestrictionForInstance(instance.Guid, null).Revoked);
        }

        [Fact]
        public void AClientsStatusIsStoredButNeedsDownloadKeepsThePreviousOne()
        {
            RvmInstance instance = database.Registered(RvmInstanceState.Active);

            logic.UpdateInstanceStatus(instance.Guid, new RvmInstanceStatus { Mode = RvmInstanceState.Downloading, BytesTotal = 100, BytesDownloaded = 25 });
            RvmInstance downloading = Stored(instance.Guid);
            Assert.Equal(RvmInstanceState.Downloading, downloading.Status.Mode);
            Assert.Equal(25, downloading.Progress);

            logic.UpdateInstanceStatus(instance.Guid, new RvmInstanceStatus { Mode = RvmInstanceState.Needs_Download });
            Assert.Equal(RvmInstanceState.Downloading, Stored(instance.Guid).Status.Mode);
        }

        [Fact]
        public void ARetiredOrUploadedInstanceKeepsItsStatus()
        {
            Guid instanceId = database.Registered(RvmInstanceState.Active).Guid;
            foreach (var mode in new[] { RvmInstanceState.Retired, RvmInstanceState.UploadSucceed, RvmInstanceState.RetireCancelling })
            {
                database.Reported(instanceId, mode);
                logic.UpdateInstanceStatus(instanceId, new RvmInstanceStatus { Mode = RvmInstanceState.Active });
                Assert.Equal(mode, Stored(instanceId).Status.Mode);
            }
        }
    }
}
