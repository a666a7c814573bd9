using System.Linq;
using Ralsalia.Common.Manifest;
using Xunit;
using ManifestTree = Ralsalia.Common.Manifest.Manifest;

namespace Ralsalia.Common.Tests
{
    public class ManifestOperationsTests
    {
        /// <summary>
        /// The sample with a.txt's data changed, c.txt gone, d.txt new and b.txt out of its base
        /// image.
        /// </summary>
        private static ManifestTree Changed()
        {
            ManifestTree manifest = ManifestTests.Sample();
            var windows = (DirectoryEntry)manifest.GetNode(@"C:\Windows");
            ((FileEntry)windows.GetEntry("a.txt")).DataSignature = ManifestTests.Sig(50);
            windows.RemoveEntry("c.txt");
            ManifestTests.AddFile(windows, "d.txt", 51, 5, 0);
            windows.GetEntry("b.txt").Source = 0;
            return manifest;
        }

        [Fact]
        public void DeltaHoldsAddedUpdatedAndDeletedEntriesOnly()
        {
            IManifest delta = ManifestOperations.DeltaManifest(Changed(), ManifestTests.Sample());

            ManifestNode updated = delta.GetNode(@"C:\Windows\a.txt");
            Assert.Equal(ManifestOperation.Update, updated.Operation);
            Assert.Equal(ManifestContent.Data, updated.Content);
            Assert.Equal(ManifestOperation.Add, delta.GetNode(@"C:\Windows\d.txt").Operation);
            Assert.Equal(ManifestOperation.Delete, delta.GetNode(@"C:\Windows\c.txt").Operation);
            Assert.Null(delta.GetNode(@"C:\Windows\b.txt"));
            Assert.Null(delta.GetNode(@"C:\boot.ini"));
            Assert.Null(delta.GetNode("D:"));
        }

        [Fact]
        public void UploadDeltaReportsAFileLeavingItsBaseImage()
        {
            IManifest delta = ManifestOperations.DeltaForUploadManifest(Changed(), ManifestTests.Sample());

            ManifestNode moved = delta.GetNode(@"C:\Windows\b.txt");
            Assert.Equal(ManifestOperation.OutOfBi, moved.Operation);
            Assert.Equal(ManifestContent.None, moved.Content);
        }

        [Fact]
        public void SummingTheDeltaOntoTheOldManifestGivesTheNewOne()
        {
            ManifestTree changed = Changed();
            ManifestTree old = ManifestTests.Sample();
            IManifest delta = ManifestOperations.DeltaManifest(changed, old);
            var sum = new StreamingWriteManifest();

            ManifestOperations.SumManifestDelta(sum, old, delta, null);

            Assert.Equal(changed.Select(n => n.Path), sum.Result.Select(n => n.Path));
            foreach (ManifestNode node in changed)
            {
                Assert.True(node.Compare(sum.Result.GetNode(node.Path)), node.Path);
            }
        }

        [Fact]
        public void SumRejectsASkipInTheDelta()
        {
            var delta = new ManifestTree();
            delta.AddVolume("C").AddFileEntry("new.txt").Operation = ManifestOperation.Skip;

            Assert.Throws<ManifestOperationException>(() => ManifestOperations.SumManifestDelta(new StreamingWriteManifest(), ManifestTests.Sample(), delta, null));
        }

        [Fact]
        public void MarkingGivesTheBaseImageToFilesWithItsSignaturesOnly()
        {
            IManifest marked = ManifestOperations.MarkManifestBi(Changed(), ManifestTests.Sample(), 9, false);

            Assert.Equal(9, marked.GetNode(@"C:\Windows\b.txt").Source);
            Assert.Equal(5, marked.GetNode(@"C:\Windows\a.txt").Source);
            Assert.Equal(0, marked.GetNode(@"C:\Windows\d.txt").Source);
        }

        [Fact]
        public void PruneWithLineageDropsAMatchedDirectoryWithItsSubtree()
        {
            IStreamingManifest pruned = ManifestOperations.PruneWithLineage(ManifestTests.Sample(), node => node.Name == "Windows", true);

            Assert.Equal(new[] { "C:", @"C:\boot.ini", "D:" }, pruned.Select(n => n.Path));
        }

        [Fact]
        public void DeltaOfStreamedManifestsEqualsTheDeltaInMemory()
        {
            ManifestTree changed = Changed();
            ManifestTree old = ManifestTests.Sample();
            using (var files = new TempFiles())
            {
                ManifestTests.Write(files, "new", changed);
                ManifestTests.Write(files, "old", old);

                IManifest streamedDelta = ManifestOperations.DeltaManifest(
                    BinaryStreamingManifest.GetBinaryStreamingManifest(files, "new"),
                    BinaryStreamingManifest.GetBinaryStreamingManifest(files, "old"));

                ManifestTests.AssertSameNodes(ManifestOperations.DeltaManifest(changed, old), streamedDelta);
            }
        }

        [Fact]
        public void RemovingDeletedKeepsAFileTheDeltaLeavesUnchanged()
        {
            var delta = new ManifestTree();
            VolumeEntry c = delta.AddVolume("C");
            c.Operation = ManifestOperation.Nop;
            c.AddFileEntry("boot.ini").Operation = ManifestOperation.Nop;
            var result = new StreamingWriteManifest();

            ManifestOperations.RemoveDeletedManifestDelta(result, ManifestTests.Sample(), delta);

            Assert.Equal(ManifestTests.Sample().Select(n => n.Path), result.Result.Select(n => n.Path));
        }
    }
}
