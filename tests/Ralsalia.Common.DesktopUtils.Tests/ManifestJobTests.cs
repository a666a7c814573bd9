using System.Linq;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop;
using Xunit;

namespace Ralsalia.Common.DesktopUtils.Tests
{
    public class ManifestJobTests
    {
        public ManifestJobTests()
        {
            TestWorld.Use();
        }

        private static ManifestNode Node(IStreamingManifest manifest, string path)
        {
            return manifest.First(node => node.Path == path);
        }

        [Fact]
        public void NopDirectoryTakesItsMetadataFromTheSourceAndBecomesAnAdd()
        {
            var source = new Manifest.Manifest();
            var sourceData = source.AddVolume("C").AddDirectoryEntry("Data");
            sourceData.ShortName = "DATA~1";
            sourceData.AddFileEntry("a.txt").ShortName = "A~1.TXT";
            var target = new Manifest.Manifest();
            var data = target.AddVolume("C").AddDirectoryEntry("Data");
            data.Operation = ManifestOperation.Nop;
            data.AddFileEntry("a.txt").Operation = ManifestOperation.Nop;

            var result = T.Self.CompleteNopEntriesToEphemeral(target, source);

            Assert.Equal(ManifestOperation.Add, Node(result, @"C:\Data").Operation);
            Assert.Equal("DATA~1", Node(result, @"C:\Data").ShortName);
            Assert.Equal(ManifestOperation.Nop, Node(result, @"C:\Data\a.txt").Operation);
            Assert.NotEqual("A~1.TXT", Node(result, @"C:\Data\a.txt").ShortName);
        }

        [Fact]
        public void NopDirectoryMissingFromTheSourceFails()
        {
            var target = new Manifest.Manifest();
            target.AddVolume("C").AddDirectoryEntry("Data").Operation = ManifestOperation.Nop;

            Assert.Throws<MatchMakerException>(() => T.Self.CompleteNopEntriesToEphemeral(target, new Manifest.Manifest()));
        }

        [Fact]
        public void OldShortNameTakenByANewSiblingIsCleared()
        {
            var newManifest = new Manifest.Manifest();
            newManifest.AddVolume("C").AddDirectoryEntry("Program Files (x86)").ShortName = "PROGRA~1";
            var oldManifest = new Manifest.Manifest();
            var c = oldManifest.AddVolume("C");
            c.AddDirectoryEntry("Program Files").ShortName = "progra~1";
            c.AddDirectoryEntry("Other").ShortName = "OTHER~1";

            var result = T.Self.CleanConflictingShortNames(newManifest, oldManifest);

            Assert.Equal("", Node(result, @"C:\Program Files").ShortName);
            Assert.Equal("OTHER~1", Node(result, @"C:\Other").ShortName);
        }
    }
}
