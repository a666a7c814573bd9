using System;
using System.Linq;
using Ralsalia.Agent.Tests;
using Ralsalia.Management.Common;
using Web.Common.Proxy;
using Web.Common.WebEnv.Test;
using Web.Management.Models.Rvm.Ver1_0.Exceptions;
using Web.Management.Services.Rvm.Ver1_0;
using Xunit;

namespace Web.Management.Tests
{
    /// <summary>
    /// The source VM service over the RVM proxy, through the web environment's test seam.
    /// </summary>
    public class SourceVmsServiceTests
    {
        private readonly Stub<IWebRvmProxy> proxy = new Stub<IWebRvmProxy>();
        private readonly SourceVmsService service;

        public SourceVmsServiceTests()
        {
            TestWebEnvParameters.IwebRvmProxyProp = proxy.Object;
            service = new SourceVmsService(TestWebEnv.Instance);
        }

        [Fact]
        public void UpdateCopiesTheEditedFieldsOntoTheStoredSourceVm()
        {
            var stored = new RvmSourceVm { Name = "old", BiosId = "bios" };
            proxy.Answer("GetSourceVm", args => stored).Answer("UpdateSourceVm", args => args[0]);

            var saved = service.UpdateSourceVm(Guid.NewGuid(), new RvmSourceVm { Name = " new ", Description = "d", Url = "u" });

            Assert.Same(stored, saved);
            Assert.Equal("new", saved.Name);
            Assert.Equal("d", saved.Description);
            Assert.Equal("bios", saved.BiosId);
        }

        [Fact]
        public void MissingSourceVmIsNotFoundAndNothingIsDeleted()
        {
            Assert.Throws<SourceVmNotFoundException>(() => service.DeleteSourceVm(Guid.NewGuid()));
            Assert.Empty(proxy.CallsTo("DeleteSourceVm"));
        }
    }
}
