using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Configurator.Properties;

namespace Ralsalia.Desktop.Configurator
{
    /// <summary>
    /// One window showing a binary manifest file as a tree. Expanding, collapsing and selecting a
    /// node is reported to the manager, which repeats it in the other explorers through the
    /// Invoke methods. Nodes are built when their parent is first expanded.
    /// </summary>
    public class ManifestExplorer : Form
    {
        private readonly MultiManifestExplorerManager manager;
        private readonly IManifest manifest;
        private readonly TreeView treeView;
        /// <summary>
        /// Every tree node built so far, by the path of its manifest node.
        /// </summary>
        private readonly Dictionary<string, TreeNode> nodesByPath = new Dictionary<string, TreeNode>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set while an action asked for by the manager runs, so it is not reported back.
        /// </summary>
        private bool followingManager;

        public ManifestExplorer(string path, MultiManifestExplorerManager manager)
        {
            this.manager = manager;
            manifest = ManifestUtils.ReadManifest(path);
            Text = path + Resources.TITLE_DELIMITER + Resources.MANIFEST_EXPLORER_TITLE;

            treeView = new TreeView { Dock = DockStyle.Fill, ShowNodeToolTips = true };
            treeView.BeforeExpand += (s, e) => AddChildNodes(e.Node);
            treeView.AfterExpand += (s, e) => Report(e.Node, manager.OnNodeExpanded);
            treeView.AfterCollapse += (s, e) => Report(e.Node, manager.OnNodeCollapsed);
            treeView.AfterSelect += (s, e) => Report(e.Node, manager.OnNodeSelected);
            Controls.Add(treeView);

            var menu = new MenuStrip();
            menu.Items.Add(Resources.SAVE_CAPTION, null, (s, e) => SaveAsText());
            Controls.Add(menu);

            AddNodes(treeView.Nodes, manifest.Volumes);
        }

        /// <summary>
        /// The signature of a file's data; nodes other than files have none and give "".
        /// </summary>
        public static string GetDataSignatureForNode(ManifestNode node)
        {
            var fileNode = node as FileEntry;
            return fileNode == null ? string.Empty : fileNode.DataSignature.ToNormalizedString();
        }

        public TreeNode GetTreeNodeByPath(string nodePath)
        {
            TreeNode node;
            return nodesByPath.TryGetValue(nodePath, out node) ? node : null;
        }

        /// <summary>
        /// Expands every node from the root down to the node at path; a path this manifest lacks
        /// expands as far as it goes.
        /// </summary>
        public void InvokeExpandTreeToPath(string path)
        {
            Follow(() => ExpandTreeToPath(path));
        }

        public void InvokeCollapseNode(string nodePath)
        {
            Follow(() =>
                {
                    var node = GetTreeNodeByPath(nodePath);
                    if (node != null)
                    {
                        node.Collapse();
                    }
                });
        }

        public void InvokeSelectNode(string nodePath)
        {
            Follow(() =>
                {
                    ExpandTreeToPath(PathUtils.DirName(nodePath));
                    var node = GetTreeNodeByPath(nodePath);
                    if (node != null)
                    {
                        treeView.SelectedNode = node;
                    }
                });
        }

        private void ExpandTreeToPath(string path)
        {
            var node = GetTreeNodeByPath(path);
            if (node == null && !string.IsNullOrEmpty(path) && PathUtils.DirName(path) != path)
            {
                ExpandTreeToPath(PathUtils.DirName(path));
                node = GetTreeNodeByPath(path);
            }
            if (node != null)
            {
                AddChildNodes(node);
                node.Expand();
            }
        }

        private void Follow(Action action)
        {
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => Follow(action)));
                return;
            }
            followingManager = true;
            try
            {
                action();
            }
            finally
            {
                followingManager = false;
            }
        }

        private void Report(TreeNode node, Action<string, ManifestExplorer> managerAction)
        {
            if (!followingManager)
            {
                managerAction(((ManifestNode)node.Tag).Path, this);
            }
        }

        private void AddNodes(TreeNodeCollection treeNodes, IEnumerable<ManifestNode> manifestNodes)
        {
            foreach (var manifestNode in manifestNodes)
            {
                var treeNode = new TreeNode(manifestNode.Name) { Tag = manifestNode, ToolTipText = GetToolTip(manifestNode) };
                if (manifestNode is EntryContainer && manifestNode.Entries.Count > 0)
                {
                    // A placeholder, so the node can be expanded before its children are built.
                    treeNode.Nodes.Add(new TreeNode());
                }
                treeNodes.Add(treeNode);
                nodesByPath[manifestNode.Path] = treeNode;
            }
        }

        private void AddChildNodes(TreeNode treeNode)
        {
            if (treeNode.Nodes.Count == 1 && treeNode.Nodes[0].Tag == null)
            {
                treeNode.Nodes.Clear();
                AddNodes(treeNode.Nodes, ((ManifestNode)treeNode.Tag).Entries);
            }
        }

        private static string GetToolTip(ManifestNode node)
        {
            var text = new StringBuilder();
            text.AppendLine(string.Format(Resources.MANIFEST_EXPLORER_TOOLTIP_FORMAT_ACTION, node.Operation));
            text.AppendLine(string.Format(Resources.MANIFEST_EXPLORER_TOOLTIP_FORMAT_CONTENT, node.Content));
            text.AppendLine(string.Format(Resources.MANIFEST_EXPLORER_TOOLTIP_FORMAT_ATTRIBUTES, node.Attributes));
            var fileNode = node as FileEntry;
            if (fileNode != null)
            {
                text.AppendLine(string.Format(Resources.MANIFEST_EXPLORER_TOOLTIP_FORMAT_SIZE, fileNode.Size));
                text.AppendLine(string.Format(Resources.MANIFEST_EXPLORER_TOOLTIP_FORMAT_DATA_SIGNATURE, GetDataSignatureForNode(node)));
            }
            text.AppendLine(string.Format(Resources.MANIFEST_EXPLORER_TOOLTIP_FORMAT_META_SIGNATURE, node.MetaSignature.ToNormalizedString()));
            text.Append(string.Format(Resources.MANIFEST_EXPLORER_TOOLTIP_FORMAT_IN_BI, node.InBi));
            return text.ToString();
        }

        /// <summary>
        /// Writes the whole manifest as tab-separated text to a file the user picks.
        /// </summary>
        private void SaveAsText()
        {
            using (var dialog = new SaveFileDialog())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    new ManifestToTextExtractor(dialog.FileName, manifest).Extract();
                }
            }
        }
    }
}
