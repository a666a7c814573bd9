/*
 * Opens one ManifestExplorer window per manifest path, tiled side by side, and keeps them in step.
 * When a node is expanded, collapsed or selected in one window, the same path is expanded,
 * collapsed or selected in every other window. After an expand, if diffing is on, the children of
 * the expanded node are compared across all windows. A child that is missing from some windows is
 * underlined, and one whose hash differs between windows is painted HotPink. Show must run first,
 * because it fills the explorer list that every handler walks.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Desktop.Configurator
{
    public class MultiManifestExplorerManager
    {
        /// <summary>
        /// Paths already compared; it is never cleared, so a path is checked at most once for the
        /// life of the manager, even if diffing is turned off and on again.
        /// </summary>
        HashSet<string> seenNode;
        private readonly IList<string> manifestPaths;
        private List<ManifestExplorer> explorers;
        private bool DiffEnabled;

        public MultiManifestExplorerManager(string[] manifestPaths)
        {
            this.manifestPaths = new List<string>(manifestPaths);
            explorers = new List<ManifestExplorer>();
            seenNode = new HashSet<string>();
            DiffEnabled = true;
        }

        public void OnNodeExpanded(string path, ManifestExplorer caller)
        {
            foreach (var explorer in explorers)
            {
                // The window that raised the event is skipped, so the change is not sent back to
                // where it came from.
                if (explorer != caller)
                {
                    explorer.InvokeExpandTreeToPath(path);
                }
            }
            CalulcateDiffIfNeeded(path);
        }

        private void CalulcateDiffIfNeeded(string path)
        {
            if (!DiffEnabled)
            {
                return;
            }

            List<TreeNode> treeNodes = GetTreeNodesByPath(path);

            foreach (var treeNode in treeNodes)
            {
                HandleSubNodes(treeNode);
            }
        }

        /// <summary>
        /// Looks only at the direct children of the node, so differences are marked one level at a
        /// time as the user expands folders.
        /// </summary>
        private void HandleSubNodes(TreeNode node)
        {
            var nodes = node.Nodes;
            foreach (TreeNode treeNode in nodes)
            {
                var manifestNode = treeNode.Tag as ManifestNode;
                if (manifestNode != null)
                {
                    string path = manifestNode.Path;
                    if (!seenNode.Contains(path))
                    {
                        CompareNodesAndMarkDifferent(path);
                        seenNode.Add(path);
                    }
                }
            }
        }

        private void CompareNodesAndMarkDifferent(string path)
        {
            var treeNodesWithSamePath = GetTreeNodesByPath(path);

            // The path is absent from at least one window: for example, with 3 windows and the
            // node found in 2, those 2 are underlined.
            if (treeNodesWithSamePath.Count < explorers.Count)
            {
                MarkNodesAsMissing(treeNodesWithSamePath);
            }

            // Counts the distinct hashes. If there are two or more, the nodes are coloured. A path
            // found in only one window gives a count of 1, so it is underlined but not coloured.
            uint count = treeNodesWithSamePath.Select(GetNodeHash).Distinct().Aggregate<string, uint>(0, (current, hash) => 1 + current);
            if (count > 1)
            {
                MarkNodesAsDifferent(treeNodesWithSamePath);
            }
        }

        private void MarkNodesAsMissing(IEnumerable<TreeNode> treeNodes)
        {
            foreach (var treeNode in treeNodes)
            {
                var font = GetNodeFontOrDefault(treeNode);
                // Adds Underline to the node's current style instead of replacing it, so existing
                // bold or italic styling is kept.
                treeNode.NodeFont = new Font(font, font.Style | FontStyle.Underline);
            }
        }

        private Font GetNodeFontOrDefault(TreeNode treeNode)
        {
            if (treeNode.NodeFont != null)
            {
                return treeNode.NodeFont;
            }
            // Nodes without their own font inherit the tree view's font, which is used as the base
            // here.
            return treeNode.TreeView.Font;
        }

        private static void MarkNodesAsDifferent(IEnumerable<TreeNode> treeNodes)
        {
            foreach (var treeNode in treeNodes)
            {
                treeNode.ForeColor = Color.HotPink;
            }
        }

        public void Show()
        {
            int numberOfManifests = manifestPaths.Count;
            var workingArea = Screen.PrimaryScreen.WorkingArea.Size;
            // Needs at least one path, because the screen width is divided evenly: 1920 pixels and
            // 3 manifests give windows 640 wide at x = 0, 640 and 1280.
            int width = workingArea.Width / numberOfManifests;

            for (int i = 0; i < manifestPaths.Count; i++)
            {
                var path = manifestPaths[i];
                var explorer = new ManifestExplorer(path, this);
                explorers.Add(explorer);
                explorer.Width = width;
                explorer.Show();
                explorer.Location = new Point(width * i, 0);
            }
        }

        public void OnNodeCollapsed(string nodePath, ManifestExplorer caller)
        {
            foreach (var explorer in explorers)
            {
                if (explorer != caller)
                {
                    explorer.InvokeCollapseNode(nodePath);
                }
            }
        }

        public void CloseAll()
        {
            foreach (var explorer in explorers)
            {
                explorer.Close();
            }
        }

        public void OnNodeSelected(string nodePath, ManifestExplorer caller)
        {
            foreach (var explorer in explorers)
            {
                if (explorer != caller)
                {
                    explorer.InvokeSelectNode(nodePath);
                }
            }
        }

        /// <summary>
        /// Returns one node per window that contains the path, so the result can be shorter than
        /// the number of explorers.
        /// </summary>
        List<TreeNode> GetTreeNodesByPath(string nodePath)
        {
            var result = new List<TreeNode>();
            foreach (var explorer in explorers)
            {
                var node = explorer.GetTreeNodeByPath(nodePath);
                if (node != null)
                {
                    result.Add(node);
                }
            }

            return result;
        }

        string GetNodeHash(TreeNode node)
        {
            var manifestNode = node.Tag as ManifestNode;

            if (manifestNode == null)
            {
                // Tags that are not ManifestNodes all hash to the same empty string, so they never
                // count as different from each other.
                return string.Empty;
            }

            long size = 0;
            var fileNode = manifestNode as FileEntry;
            if (fileNode != null)
            {
                size = fileNode.Size;
            }

            // Combines the normalized metadata signature, the data signature and the size;
            // non-file entries use size 0, so two entries match only if all three parts are equal.
            return manifestNode.MetaSignature.ToNormalizedString() + ManifestExplorer.GetDataSignatureForNode(manifestNode) + size;
        }

        public void SetDiffEnabledModed(bool newMode)
        {
            DiffEnabled = newMode;
        }
    }
}
