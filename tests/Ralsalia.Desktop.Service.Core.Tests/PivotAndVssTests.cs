using System.IO;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Xunit;

namespace Ralsalia.Desktop.Service.Core.Tests
{
    /// <summary>
    /// A world whose pivot file and its temp file lie in a fresh temp folder.
    /// </summary>
    public class PivotWorld : T, IPathLore
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public PivotWorld()
        {
            Directory.CreateDirectory(Folder);
            SetWorld(this);
        }

        public override IPathLore GetPathLore()
        {
            return this;
        }

        public string GetPath(SpecialPath path)
        {
            return Path.Combine(Folder, path.ToString());
        }

        public string ImageCachePath(ImageIdentifier identifier) { return null; }
        public string NewImageCachePath(ImageIdentifier identifier) { return null; }
        public string EvictionDirForPath(string path) { return null; }
        public string EphemeralPath(string fileName) { return null; }
    }

    [Collection("World")]
    public class PivotAndVssTests
    {
        [Fact]
        public void CommittedPivotHoldsTheDraftsLeftAfterUndoAndUnCommitRemovesIt()
        {
            var world = new PivotWorld();
            IPivotDrafter drafter = new PivotDrafter();
            drafter.MoveFileAfterBoot(@"c:\staging\a.dll", @"c:\windows\a.dll");
            drafter.MoveFileAfterBoot(@"c:\staging\b.dll", @"c:\windows\sub\b.dll");
            drafter.DeleteAfterBoot(@"c:\windows\old.dll");

            Assert.Equal(new[] { @"c:\staging\b.dll" }, drafter.UndoDirectoryAfterBoot(@"c:\windows\sub").ToArray());
            drafter.UndoDeleteAfterBoot(@"c:\windows\old.dll");
            drafter.Commit();

            string pivotFile = world.GetPath(SpecialPath.PivotFilePath);
            string[] lines = File.ReadAllLines(pivotFile);
            Assert.Single(lines);
            Assert.Contains(@"c:\windows\a.dll", lines[0]);

            new PivotDrafter().UnCommit();
            Assert.False(File.Exists(pivotFile));
            Directory.Delete(world.Folder, true);
        }

        [Fact]
        public void PersistentSnapshotDescriptorGivesItsSetOnlyWithAVolumeMap()
        {
            Assert.Equal("{set}", PersistentVssSolidifier.DeserializeVssIdFromDescriptor("{set};c:,{snapshot};d:,{other}"));
            Assert.Null(PersistentVssSolidifier.DeserializeVssIdFromDescriptor("{set};"));
            Assert.Null(PersistentVssSolidifier.DeserializeVssIdFromDescriptor("{set}"));
        }
    }
}
