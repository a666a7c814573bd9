using System.IO;
using System.Linq;
using System.Text;
using Ralsalia.Common.Manifest;
using Xunit;

namespace Ralsalia.Desktop.Configurator.Tests
{
    public class ManifestTextTests
    {
        [Fact]
        public void ExtractWritesTheSummaryTheHeaderAndOneRowPerNode()
        {
            var manifest = new Manifest();
            var volume = manifest.AddVolume("C");
            var dir = volume.AddDirectoryEntry("Windows");
            dir.AddFileEntry("notepad.exe").Size = 1234;
            manifest.TotalFileCount = 1;
            string path = Path.GetTempFileName();

            new ManifestToTextExtractor(path, manifest).Extract();

            var lines = File.ReadAllLines(path, Encoding.Unicode);
            Assert.Equal("TotalFileCount = 1", lines[0]);
            int header = System.Array.FindIndex(lines, l => l.StartsWith("Name\tType\tPath"));
            var rows = lines.Skip(header + 1).Select(l => l.Split('\t')).ToList();
            Assert.Equal(new[] { "C", "Windows", "notepad.exe" }, rows.Select(r => r[0]).ToArray());
            Assert.All(rows, r => Assert.Equal(18, r.Length));
            Assert.Equal("1234", rows[2][4]);
            Assert.Equal("--", rows[1][4]);
        }
    }
}
