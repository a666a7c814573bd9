using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Ralsalia.Common.Manifest;
using Xunit;

namespace Ralsalia.Desktop.Configurator.Tests
{
    /// <summary>
    /// Manifests opened side by side, as the main window opens those named on its command line.
    /// </summary>
    public class ManifestCompareTests
    {
        private static string Write(long changedSize, string onlyHere)
        {
            var manifest = new Manifest();
            var volume = manifest.AddVolume("C");
            volume.AddFileEntry("same.txt").Size = 1;
            volume.AddFileEntry("changed.txt").Size = changedSize;
            volume.AddFileEntry(onlyHere).Size = 1;
            string path = Path.GetTempFileName();
            ManifestUtils.WriteManifest(manifest, path);
            return path;
        }

        private static TreeView Tree(string manifestPath)
        {
            return Application.OpenForms.OfType<ManifestExplorer>().Single(f => f.Text.StartsWith(manifestPath)).Controls.OfType<TreeView>().Single();
        }

        /// <summary>
        /// Windows need an X display under Mono: where none is set, one is started for the test.
        /// </summary>
        private static Process StartDisplay()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                return null;
            }
            var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true });
            Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
            return xvfb;
        }

        [Fact]
        public void ExpandingAVolumeInOneExpandsItInTheOtherAndMarksTheFilesThatDifferOrThatOneLacks()
        {
            string older = Write(1, "gone.txt"), newer = Write(2, "new.txt");
            Process display = StartDisplay();
            var manager = new MultiManifestExplorerManager(new[] { older, newer });
            try
            {
                manager.Show();
                TreeView olderTree = Tree(older), newerTree = Tree(newer);
                olderTree.Nodes[0].Expand();

                Assert.True(newerTree.Nodes[0].IsExpanded);
                foreach (var tree in new[] { olderTree, newerTree })
                {
                    var files = tree.Nodes[0].Nodes.Cast<TreeNode>().ToDictionary(node => node.Text);
                    Assert.Equal(Color.HotPink, files["changed.txt"].ForeColor);
                    Assert.NotEqual(Color.HotPink, files["same.txt"].ForeColor);
                    Assert.False(files["same.txt"].NodeFont.Underline);
                    Assert.True(files[tree == olderTree ? "gone.txt" : "new.txt"].NodeFont.Underline);
                }
            }
            finally
            {
                manager.CloseAll();
                if (display != null)
                {
                    display.Kill();
                    display.WaitForExit();
                    Environment.SetEnvironmentVariable("DISPLAY", null);
                }
                File.Delete(older);
                File.Delete(newer);
            }
        }
    }
}
