using System;
using System.Text;
using Moq;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Xunit;

namespace Ralsalia.Desktop.Service.Core.Tests
{
    [CollectionDefinition("World", DisableParallelization = true)]
    public class WorldCollection
    {
    }

    /// <summary>
    /// A desktop world whose system folder is C:\Windows\system32; the root it makes for a data dir
    /// is a marker folder on the volume asked for.
    /// </summary>
    public class PathWorld : T
    {
        public PathWorld()
        {
            SetWorld(this);
        }

        public override string GetFolderPath(Environment.SpecialFolder folder)
        {
            return @"C:\Windows\system32";
        }

        public override string GetNonAlloyedFolderPath(Environment.SpecialFolder folder)
        {
            return @"X:\Windows\system32";
        }

        public override string CreateDataDirRoot(char driveLetter)
        {
            return driveLetter + @":\DataDirRoot\";
        }
    }

    /// <summary>
    /// A path world whose drives C: and D: sit on volumes 1 and 10, with the given paths to mangle
    /// in the staging area.
    /// </summary>
    public class DriveWorld : PathWorld
    {
        private readonly string pathsToMangle;

        public DriveWorld(string pathsToMangle)
        {
            this.pathsToMangle = pathsToMangle;
        }

        public override IPathLore GetPathLore() { return new PathLore(); }
        public override string[] GetLogicalDrives() { return new[] { @"C:\", @"D:\" }; }
        public override string QuerySymbolicLink(string symbolicLink) { return null; }

        public override IConfiguration GetConfiguration()
        {
            return Mock.Of<IConfiguration>(c => c.GetConfigString("MangledPathInStagingArea") == pathsToMangle);
        }

        public override IWin32Api GetWin32Api()
        {
            var api = new Mock<IWin32Api>();
            api.Setup(a => a.QueryDosDevice(It.IsAny<string>(), It.IsAny<StringBuilder>(), It.IsAny<uint>()))
                .Callback<string, StringBuilder, uint>((drive, target, max) => target.Append(drive == "C:" ? @"\Device\HarddiskVolume1" : @"\Device\HarddiskVolume10"))
                .Returns(1u);
            return api.Object;
        }
    }

    [Collection("World")]
    public class PathLoreTests
    {
        private readonly PathLore lore;

        public PathLoreTests()
        {
            new PathWorld();
            lore = new PathLore();
        }

        [Fact]
        public void PathsSitInTheSystemVolumesDataDirItsStagingAreaOrTheWindowsFolder()
        {
            Assert.Equal(@"C:\DataDirRoot\PvdManifest.bin", lore.GetPath(SpecialPath.PvdManifestPath));
            Assert.Equal(@"C:\DataDirRoot\StagingArea\StreamingManifest.bin", lore.GetPath(SpecialPath.TempStreamingManifestPath));
            Assert.Equal(@"C:\Windows\", lore.GetPath(SpecialPath.WindowsDir));
            Assert.Equal(@"X:\DataDirRoot\", lore.GetPath(SpecialPath.NonAlloyedDataDir));
        }

        [Fact]
        public void ADevicePathTakesTheDriveOfTheLongestDeviceItStartsWith()
        {
            new DriveWorld("");
            var dosDrives = new DosDrives();

            Assert.Equal(@"D:\dir", dosDrives.GetDosPath(@"\Device\HarddiskVolume10\dir"));
            Assert.Equal(@"C:\dir", dosDrives.GetDosPath(@"\Device\HarddiskVolume1\dir"));
        }

        [Fact]
        public void OnlyAListedFolderAndWhatIsBelowItAreMangledAndComeBackUnmangled()
        {
            new DriveWorld(@"c:\Foo;c:\Bar;");
            var mangler = new StagingPathMangler();

            Assert.Equal(@"c:\Foo\x.txt", mangler.UnmanglePath(mangler.ManglePath(@"c:\Foo\x.txt")));
            Assert.Null(mangler.ManglePath(@"c:\Foobar\x.txt"));
            Assert.Null(mangler.ManglePath(@"c:\Other\x.txt"));
        }

        [Fact]
        public void TheRunningSystemsHivesLieInItsSystem32ConfigFolder()
        {
            new DriveWorld("");

            Assert.Equal(@"C:\Windows\System32\config\software", new BeeKeeper().GetLocalBaseImageHivePaths()[1]);
        }
    }

    public class GuidUtilsTests
    {
        [Fact]
        public void OnlyABracedGuidLengthStringLooksLikeAGuid()
        {
            Assert.True(GuidUtils.LooksLikeAGuid("{4D36E967-E325-11CE-BFC1-08002BE10318}"));
            Assert.False(GuidUtils.LooksLikeAGuid("4D36E967-E325-11CE-BFC1-08002BE10318"));
            Assert.False(GuidUtils.LooksLikeAGuid("{short}"));
        }
    }
}
