using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Moq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using Xunit;

namespace Ralsalia.Desktop.Shims.DriverStoreUtil.Tests
{
    /// <summary>
    /// The utility's run after its start (whose log settings and world need Windows): the service's
    /// world reads the instructions file; the driver's port, the privileges and the driver store
    /// library, all Windows calls, are stood in for.
    /// </summary>
    public class DriverStoreUtilTests : IDisposable
    {
        private readonly string path = Path.GetTempFileName();

        public void Dispose()
        {
            T.SetWorld(null);
            File.Delete(path);
        }

        private class DriverWorld : Real
        {
            public readonly List<string> Calls = new List<string>();
            private readonly Mock<IHintPipe> pipe = new Mock<IHintPipe>();

            public DriverWorld()
            {
                pipe.Setup(p => p.AnnounceAuxiliaryPid(It.IsAny<int>())).Callback<int>(pid => Calls.Add("pid " + pid));
                pipe.Setup(p => p.Dispose()).Callback(() => Calls.Add("closed"));
            }

            public override IWin32PrivilegeWrapper GetWin32PrivilegeWrapper() { return new Mock<IWin32PrivilegeWrapper>().Object; }
            public override IHintPipe CreateHintPipe() { return pipe.Object; }
            public override void LoadDriverStoreLib(string libraryPath) { Calls.Add("load " + libraryPath); }
            public override void OfflineInstallDriverPackage(string volume, string inf, bool isInbox, bool is64)
            {
                Calls.Add("install " + inf + " " + isInbox + " " + is64);
                if (inf == "bad.inf")
                {
                    throw new Win32Exception(2);
                }
            }
            public override void OfflineUnpublishInboxDriver(string volume, string inf) { Calls.Add("unpublish " + inf); }
            public override void OfflinePublishInboxDriver(string volume, string inf) { Calls.Add("publish " + inf); }
            public override void OfflineUninstallDriverPackage(string volume, string inf, bool isInbox) { Calls.Add("uninstall " + inf + " " + isInbox); }
        }

        [Fact]
        public void EveryListOfTheInstructionsRunsInOrderAndAFailedPackageGivesExitCodeOne()
        {
            var world = new DriverWorld();
            world.XmlSerializeObject(new DriverStorePackages
            {
                OfflineImageAreaVolumePath = @"D:\", IsFutureSystem64 = true, DriverStoreDllPath = @"D:\drvstore.dll",
                InstallPackages = new[] { new SingleDriverStorePackage { InfPath = "bad.inf" }, new SingleDriverStorePackage { InfPath = "new.inf", IsInbox = true } },
                UninstallPackages = new[] { new SingleDriverStorePackage { InfPath = "old.inf" } },
                PublishPackages = new[] { new SingleDriverStorePackage { InfPath = "new.inf" } },
                UnpublishPackages = new[] { new SingleDriverStorePackage { InfPath = "old.inf" } }
            }, path);

            Assert.Equal(1, new DriverStoreUtil().OfflinePrepareDriverStore(path));
            Assert.Equal(new[] { "pid " + Process.GetCurrentProcess().Id, @"load D:\drvstore.dll", "install bad.inf False True", "install new.inf True True",
                                 "unpublish old.inf", "publish new.inf", "uninstall old.inf False", "pid -1", "closed" }, world.Calls);
        }

        private class PortlessWorld : DriverWorld
        {
            public override IHintPipe CreateHintPipe() { throw new Win32Exception(2); }
        }

        [Fact]
        public void ADriverPortThatCannotBeOpenedGivesExitCodeOne()
        {
            new PortlessWorld();

            Assert.Equal(1, new DriverStoreUtil().OfflinePrepareDriverStore(path));
        }
    }
}
