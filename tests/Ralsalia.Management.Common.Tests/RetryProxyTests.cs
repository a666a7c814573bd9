using System;
using System.ServiceModel;
using Ralsalia.Common.Events;
using Ralsalia.Common.Win32Interop;
using Xunit;

namespace Ralsalia.Management.Common.Tests
{
    public class RetryProxyTests
    {
        private class RecordingImpersonator : IUserImpersonator
        {
            public bool Impersonating;

            public void Impersonate()
            {
                Impersonating = true;
            }

            public void Undo()
            {
                Impersonating = false;
            }

            public void Dispose()
            {
            }
        }

        [Fact]
        public void AdminApiLoaderGivesUpAfterTwoRetriesAndASuccessRestoresThem()
        {
            using (var service = new FlakyService { DropConnections = 3 })
            using (var loader = new AdminApiLoader())
            {
                Assert.ThrowsAny<Exception>(() => loader.ManagementHighAvailabilityWarningMessage());
                Assert.Equal(0, service.Service.Calls);

                Assert.Equal("answered", loader.ManagementHighAvailabilityWarningMessage());
                service.DropConnections = 2;
                Assert.Equal("answered", loader.ManagementHighAvailabilityWarningMessage());
            }
        }

        [Fact]
        public void AdminApiLoaderDoesNotRepeatACallTheServiceRefused()
        {
            using (var service = new FlakyService())
            using (var loader = new AdminApiLoader())
            {
                service.Service.Fault = new FaultException("refused");
                Assert.Throws<FaultException>(() => loader.ManagementHighAvailabilityWarningMessage());
                Assert.Equal(1, service.Service.Calls);
            }
        }

        [Fact]
        public void RvmApiRetryProxyRetriesThreeTimesUnderTheCallersIdentity()
        {
            var impersonator = new RecordingImpersonator();
            using (var service = new FlakyService { DropConnections = 3 })
            {
                var proxy = new RvmApiRetryProxy(impersonator, "http://localhost:" + FlakyService.Port + "/rvmapi");
                Assert.True(impersonator.Impersonating);
                Assert.Equal("OU=answered", proxy.GetOu());
                proxy.Dispose();
                Assert.False(impersonator.Impersonating);
            }
        }

        [Fact]
        public void RvmApiRetryProxyGivesACallAfterAFailedOneItsOwnRetries()
        {
            using (var service = new FlakyService { DropConnections = 4 })
            using (var proxy = new RvmApiRetryProxy(new RecordingImpersonator()))
            {
                Assert.ThrowsAny<Exception>(() => proxy.GetOu());
                service.DropConnections = 3;
                Assert.Equal("OU=answered", proxy.GetOu());
            }
        }

        [Fact]
        public void RvmApiRetryProxyThatCannotBeBuiltEndsTheImpersonation()
        {
            var impersonator = new RecordingImpersonator();
            Assert.ThrowsAny<Exception>(() => new RvmApiRetryProxy(impersonator, "rvmapi"));
            Assert.False(impersonator.Impersonating);
        }

        [Fact]
        public void RvmApiRetryProxyPassesAServerFaultThroughWithoutRetrying()
        {
            using (var service = new FlakyService())
            using (var proxy = new RvmApiRetryProxy(new RecordingImpersonator()))
            {
                service.Service.Fault = new FaultException<ManagementServerFaultCode>(
                    new ManagementServerFaultCode(ServerEventMajorCode.GENERAL_ERROR, ServerEventMinorCode.NONE));
                var fault = Assert.Throws<FaultException<ManagementServerFaultCode>>(() => proxy.GetOu());
                Assert.Equal(ServerEventMajorCode.GENERAL_ERROR, fault.Detail.MajorCode);
                Assert.Equal(1, service.Service.Calls);
            }
        }

        [Fact]
        public void RvmPublicApiRetryProxyGivesUpOnTheFourthFailureAndStaysUsable()
        {
            using (var service = new FlakyService { DropConnections = 4 })
            using (var proxy = new RvmPublicApiRetryProxy())
            {
                Assert.ThrowsAny<Exception>(() => proxy.GetRvmRestrictionForInstance(Guid.NewGuid()));
                Assert.Equal("answered", proxy.GetRvmRestrictionForInstance(Guid.NewGuid()).ServerUrl);
                Assert.Equal(1, service.Service.Calls);
            }
        }
    }
}
