using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Xunit;

namespace Ralsalia.Desktop.AppConvert.Tests
{
    [Collection("World")]
    public class AppStackTests : System.IDisposable
    {
        private readonly StackWorld world = new StackWorld();

        public void Dispose()
        {
            world.Dispose();
        }

        [Fact]
        public void TheSnapshotServesTheLayersDriveCFromTheStackFolderAndBack()
        {
            var snapshot = new AppStackFakeVssSnapshot(@"d:\stack\SVROOT");

            Assert.Equal(@"d:\stack\SVROOT\windows\x.dll", snapshot.TranslatePath(@"c:\windows\x.dll"));
            Assert.Equal(@"c:\windows\x.dll", snapshot.ReverseTranslatePath(@"d:\stack\SVROOT\windows\x.dll"));
            Assert.True(snapshot.InSnapshot(@"C:\Program Files"));
            Assert.False(snapshot.InSnapshot(@"d:\stack"));
        }

        [Fact]
        public void PolicyCharacteristicsAndMacrosAreReadFromTheDataDirOnTheMountedDisk()
        {
            PathConvert.VirtualDiskMountPath = @"d:\mount";
            string dataDir = @"d:\mount\Ralsalia Volume Information\";
            world.Write(new DesktopPolicy { Configuration = new DesktopPolicyConfiguration { UploadChangesIntervalMs = 7 } }, dataDir + "Policy.xml");
            world.Write(new ContainerCharacteristics { MachineName = "recorder" },
                dataDir + @"LogBook\Current\ContainerCharacteristics\CVDObject-Characteristics.xml");
            world.Write(new List<MacroExpansion> { new MacroExpansion { Name = "%apps%", Values = new[] { @"c:\Apps", @"d:\Apps" } } },
                dataDir + @"LogBook\Current\ContainerCharacteristics\CVDObject-Macros.xml");

            Assert.Equal(7, AppStackConvertUtils.GetDesktopPolicyFromAppStack().Configuration.UploadChangesIntervalMs);
            Assert.Equal("recorder", AppStackConvertUtils.GetContainerCharacteristicsFromAppStack().MachineName);
            Assert.Equal(new[] { @"c:\apps\x", @"d:\apps\x" }, AppStackConvertUtils.GetMacroExpanderFromAppStack().Expand(@"%APPS%\x"));
        }
    }
}
