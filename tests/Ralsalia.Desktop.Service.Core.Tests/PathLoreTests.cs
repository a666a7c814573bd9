using System;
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
