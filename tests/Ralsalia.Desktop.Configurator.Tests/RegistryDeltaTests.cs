using System;
using Ralsalia.Common.Manifest;
using Xunit;

namespace Ralsalia.Desktop.Configurator.Tests
{
    /// <summary>
    /// The rules the hive comparison builds its manifest by (the comparison itself loads hives,
    /// which needs Windows).
    /// </summary>
    public class RegistryDeltaTests
    {
        [Fact]
        public void KeysAreAddedOnceUnderOneVolumeAndOnlyKeysAndValuesAreLeaves()
        {
            var calculator = new RegistryDeltaCalculator(progress => { });
            var volume = RegistryDeltaCalculator.AddVolumeToManifest(calculator.Manifest, "Root");
            Assert.Same(volume, RegistryDeltaCalculator.AddVolumeToManifest(calculator.Manifest, "Root"));

            var software = calculator.AddDirectoryToNode(volume, "SOFTWARE");
            Assert.Same(software, calculator.AddDirectoryToNode(volume, "SOFTWARE"));
            Assert.Equal(ManifestOperation.Nop, software.Operation);
            var mimeType = calculator.AddDirectoryToNode(software, "text/html");
            Assert.Same(mimeType, calculator.AddDirectoryToNode(software, "text/html"));

            Assert.IsType<FileEntry>(RegistryDeltaCalculator.AddLeafEntry(software, "Value: [1]", EntryType.File));
            Assert.Throws<ArgumentException>(() => RegistryDeltaCalculator.AddLeafEntry(software, "x", EntryType.Volume));
        }
    }
}
