using System;
using System.IO;
using Ralsalia.Desktop;
using Xunit;

namespace Ralsalia.Common.DesktopUtils.Tests
{
    public class InfParserTests : IDisposable
    {
        private readonly string path = Path.GetTempFileName();

        public InfParserTests()
        {
            TestWorld.Use();
        }

        public void Dispose()
        {
            File.Delete(path);
        }

        private Ralsalia.Common.SerializedObjects.InfInfo Parse(params string[] lines)
        {
            File.WriteAllLines(path, lines);
            return new InfParser().Parse(path);
        }

        [Theory]
        [InlineData("NT.0x6.0x3", "Windows 8.1 (x86)")]
        [InlineData("NTamd64.10.0", "10.0 (amd64)")]
        [InlineData("NTamd64", "amd64")]
        [InlineData("NTia64.6.1", "x86")]
        [InlineData("", null)]
        public void PlatformDecorationNamesOsAndArchitecture(string decoration, string platform)
        {
            Assert.Equal(platform, T.Self.ParsePlatform(decoration));
        }

        [Fact]
        public void ParseReadsVersionSectionAndHardwareIdsOfEveryPlatform()
        {
            var info = Parse(
                "[Version]",
                "ClassGUID = {4D36E97B-E325-11CE-BFC1-08002BE10318}",
                "Class = SCSIAdapter",
                "Provider = Contoso",
                "DriverVer = 06/21/2006, 10.0.1",
                "CatalogFile = disk.cat",
                "CatalogFile.NTAMD64 = DISK.CAT",
                "[Manufacturer]",
                "Contoso = Models, NTamd64.6.1, NTx86.6.1",
                "[Models]",
                @"Disk = Install, PCI\VEN_1",
                "[Models.NTamd64.6.1]",
                @"Disk = Install, pci\ven_1, PCI\VEN_2",
                @"Disk2 = Install2, PCI\VEN_3");

            Assert.Equal("SCSIAdapter", info.ClassName);
            Assert.True(info.BootCritical);
            Assert.Equal(new DateTime(2006, 6, 21), info.Date);
            Assert.Equal("10.0.1", info.Version);
            Assert.Equal("Contoso", info.Provider);
            Assert.Equal(new[] { "x86", "Windows 7 (amd64)" }, info.Platforms);
            Assert.Equal(new[] { @"pci\ven_1", @"PCI\VEN_2", @"PCI\VEN_3" }, info.PnpIds, StringComparer.OrdinalIgnoreCase);
            Assert.Equal(new[] { "disk.cat" }, info.Catalogs, StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void MissingOrMalformedFieldsGiveNullsAndNoDate()
        {
            var info = Parse(
                "[Version]",
                "ClassGUID = {11111111-2222-3333-4444-555555555555}",
                "DriverVer = 6/21/2006");

            Assert.Equal("ClassOf{11111111-2222-3333-4444-555555555555}", info.ClassName);
            Assert.False(info.BootCritical);
            Assert.Equal(DateTime.MinValue, info.Date);
            Assert.Null(info.Version);
            Assert.Null(info.Provider);
            Assert.Empty(info.Platforms);
            Assert.Empty(info.Catalogs);
        }
    }
}
