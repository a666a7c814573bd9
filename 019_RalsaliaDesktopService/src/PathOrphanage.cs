/*
 * Reduces a set of paths to the topmost ones. Each path is split on the directory separator into a
 * tree of components, and the tree is walked from the root, reporting each node that was itself an
 * input without looking below it. For a\b, a\b\c and a\d the orphans are a\b and a\d. All the work
 * happens in the constructor, so Orphans is fixed afterwards.
 */
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;

namespace Ralsalia.Desktop.Service
{
    public class PathOrphanage
    {
        private IEnumerable<string> paths;
        private List<string> orphans = new List<string>();
        private Node root = new Node();

        public PathOrphanage(IEnumerable<string> paths)
        {
            this.paths = paths;
            BuildOrphansTree();
            BuildOrphansList();
        }

        public List<string> Orphans
        {
            get
            {
                return orphans;
            }
        }

        private void BuildOrphansTree()
        {
            foreach (var path in paths)
            {
                AddPathToTree(path);
            }
        }

        private void AddPathToTree(string path)
        {
            var components = PathComponents(path);
            Node currentNode = root;
            for (int i = 0; i < components.Length; i++)
            {
                currentNode = AddChild(currentNode, components[i]);
            }

            // Only the final component is marked, and an empty path marks the root, which the walk
            // never reports.
            currentNode.inPathsList = true;
        }

        private Node AddChild(Node currentNode, string component)
        {
            Node outNode;
            // Keys use the dictionary's default case-sensitive comparison, so A and a become
            // separate branches.
            if (!currentNode.children.TryGetValue(component, out outNode))
            {
                outNode = new Node(component);
                currentNode.children.Add(component, outNode);
            }

            return outNode;
        }

        private string[] PathComponents(string path)
        {
            // Empty entries are dropped, so leading, trailing or doubled separators create no
            // components and \a\b lands on the same node as a\b.
            return path.Split(new[] { Path.DirectorySeparatorChar }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        private void BuildOrphansList()
        {
            string path = "";
            BuildOrphansListOnce(path, root);
        }

        private void BuildOrphansListOnce(string path, Node currentNode)
        {
            string fullPath;
            foreach (var child in currentNode.children.Values)
            {
                fullPath = FullPath(path, child.name);
                // A marked node ends the descent, so paths below it are not reported, and
                // duplicate inputs mark one node and are reported once.
                if (child.inPathsList)
                {
                    orphans.Add(fullPath);
                }
                else
                {
                    BuildOrphansListOnce(fullPath, child);
                }
            }
        }

        private string FullPath(string left, string right)
        {
            // At the top level there is no prefix, so the child name stands alone.
            if (left.Length == 0)
            {
                return right;
            }

             return PathUtils.FullPath(left, right);
        }

        class Node
        {
            public string name;
            public bool inPathsList;
            public Dictionary<string, Node> children = new Dictionary<string, Node>();

            public Node()
            {
            }

            public Node(string name)
            {
                this.name = name;
            }
        }
    }
}
