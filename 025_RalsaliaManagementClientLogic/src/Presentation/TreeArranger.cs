/*
 * Keeps a management tree of folders in step with the folder lists fetched from a server, and
 * remembers for each server which folders it has already shown. ArrangeFolders is the entry point.
 * On a repeat call for the same server it renames changed nodes, removes nodes whose folders are
 * gone from the server list, and strips already-shown folders out of the incoming list. It then
 * creates nodes for whatever remains and inserts each under its parent in case-insensitive name
 * order. A node is tied to its folder through an item-id tag that holds the folder id as an
 * integer string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Management.ClientCommon;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    // ReSharper disable once ClassNeverInstantiated.Global
    public class TreeArranger
    {
        #region Fields

        private readonly INodeCreator nodeCreator;

        /// <summary>
        /// Keyed by server IP. Each list mirrors the folders that currently have nodes in that
        /// server's tree, and the helpers edit it in place, so it must stay in step with the tree.
        /// </summary>
        private readonly IDictionary<string, IList<FolderInfo>> folderListCache = new Dictionary<string, IList<FolderInfo>>();

        #endregion Fields

        #region Constructors

        public TreeArranger(INodeCreator nodeCreator)
        {
            this.nodeCreator = nodeCreator;
        }

        #endregion Constructors

        #region Public methods

        /// <summary>
        /// Changes folderNode in place and returns that same node. folderListFromServer is changed
        /// too: folders already in the cache are removed from it before the add step, so only new
        /// folders get nodes. On the first call for a server the cache starts empty, the three sync
        /// steps are skipped, and every server folder gets a node.
        /// </summary>
        public IManagementTreeNode ArrangeFolders(string serverIp, IList<FolderInfo> folderListFromServer, IManagementTreeNode folderNode)
        {
            IList<FolderInfo> folderCache;
            var isFoldersTreeViewExists = FoldersCacheExists(serverIp, out folderCache);
            if (isFoldersTreeViewExists)
            {
                ModifyRenamedFoldersFromTreeView(folderCache, folderListFromServer, folderNode);
                RemoveDeletedFoldersFromTreeView(folderCache, folderListFromServer, folderNode);
                UpdateFoldersListFromServer(folderCache, folderListFromServer);
            }
            return AddNewFoldersToTreeView(folderCache, folderListFromServer, folderNode, serverIp);
        }

        #region Helpers

        /// <summary>
        /// When the server has no list yet, an empty one is created and registered, so the caller
        /// always gets a live list that later additions fill.
        /// </summary>
        private bool FoldersCacheExists(string serverIp, out IList<FolderInfo> foldersCache)
        {
            if (folderListCache.TryGetValue(serverIp, out foldersCache))
                return true;
            foldersCache = new List<FolderInfo>();
            folderListCache.Add(serverIp, foldersCache);
            return false;
        }

        /// <summary>
        /// Walks the tree depth-first and descends only through nodes that carry a folder id. When
        /// the server's folder with the same id has a different name, the node's label is updated
        /// and the cached entry is replaced by the server's entry.
        /// </summary>
        private static void ModifyRenamedFoldersFromTreeView(ICollection<FolderInfo> foldersCache, IEnumerable<FolderInfo> folderListFromServer, IManagementTreeNode node)
        {
            foreach (var subNode in node.ChildNodes)
            {
                var nodeAsManagementNode = (IManagementTreeNode)subNode;
                var id = GetFolderId(nodeAsManagementNode);
                if (id != null)
                {
                    var dataSourceFolder = folderListFromServer.Where(item => item.FolderId.Equals(id)).FirstOrDefault();
                    var cachedFolder = foldersCache.Where(item => item.FolderId.Equals(id)).FirstOrDefault();

                    if (dataSourceFolder != null && !dataSourceFolder.Name.Equals(cachedFolder.Name))
                    {
                        // Mark the node's name changed
                        nodeAsManagementNode.DisplayName = dataSourceFolder.Name;
                        foldersCache.Remove(cachedFolder);
                        foldersCache.Add(dataSourceFolder);
                    }

                    ModifyRenamedFoldersFromTreeView(foldersCache, folderListFromServer, nodeAsManagementNode);
                }
            }
        }

        /// <summary>
        /// Reads the item-id tag. A node without the tag yields null, and the tag text must parse
        /// as an integer.
        /// </summary>
        private static FolderId GetFolderId(IManagementTreeNode node)
        {
            string id = ScopeNodeUtils.GetProperty(node, NodeTagProperties.ITEM_ID);
            if (id != null)
                return FolderId.Parse(int.Parse(id));
            return null;
        }

        /// <summary>
        /// A cached folder counts as deleted when the server list does not contain it, judged by
        /// the list's equality for FolderInfo. Its node is found anywhere under the root and
        /// detached from its own parent.
        /// </summary>
        private static void RemoveDeletedFoldersFromTreeView(ICollection<FolderInfo> foldersCache, ICollection<FolderInfo> folderListFromServer, IManagementTreeNode foldersRootNode)
        {
            IList<FolderInfo> foldersToRemove = new List<FolderInfo>();
            foreach (var cachedFolder in foldersCache)
            {
                if (!folderListFromServer.Contains(cachedFolder))
                    foldersToRemove.Add(cachedFolder);
            }
            // Removes deleted nodes from the end to the beginning, in order to preserve
            // contiguous indices.
            foreach (var folder in foldersToRemove.Reverse())
            {
                foldersCache.Remove(folder);
                IManagementTreeNode removedNode;
                var parent = FindNodeAndParentInTreeView(foldersRootNode, folder, out removedNode);
                parent.ChildNodes.Remove(removedNode);
            }
        }

        /// <summary>
        /// Matches are collected first and removed afterwards because the server list cannot be
        /// modified while it is being enumerated.
        /// </summary>
        private static void UpdateFoldersListFromServer(ICollection<FolderInfo> foldersCache, ICollection<FolderInfo> folderListFromServer)
        {
            IList<FolderInfo> foldersTheAlreadyExist = new List<FolderInfo>();
            foreach (var folder in folderListFromServer)
            {
                if (foldersCache.Contains(folder))
                    foldersTheAlreadyExist.Add(folder);
            }
            foreach (var folder in foldersTheAlreadyExist)
            {
                folderListFromServer.Remove(folder);
            }
        }

        /// <summary>
        /// Every node is built with the same type settings; only the label and the server IP differ
        /// per folder. Folders are inserted in server-list order, so a parent that is itself new
        /// must come earlier in the list for its children to find it.
        /// </summary>
        private IManagementTreeNode AddNewFoldersToTreeView(ICollection<FolderInfo> foldersCache, IEnumerable<FolderInfo> foldersListFromServer, IManagementTreeNode foldersRootNode, string serverIp)
        {
            foreach (var folder in foldersListFromServer)
            {
                var newFolder = nodeCreator.CreateTreeNodeWithListView(serverIp, GetFolderName(folder), "folders", true, ClientEnvironment.NodeTypes.DriversListViewNodeType, NodeType.PolicyFoldersNodeType);
                SetFolderId(folder, newFolder);
                AddFolderToTree(foldersCache, folder, foldersRootNode, newFolder);
            }

            return foldersRootNode;
        }

        private static void AddFolderToTree(ICollection<FolderInfo> foldersCache, FolderInfo folder, IManagementTreeNode foldersRootNode, IManagementTreeNode newNode)
        {
            // Top-level folders (no parent) use min 1, so they never land at index 0 of the root's
            // children; nested folders may go first.
            var min = folder.Parent == null ? 1 : 0;
            var parent = FindFolderParent(foldersRootNode, folder.Parent);
            InsertElementToTreeViewLexicographically(min, parent, newNode, foldersCache, folder);
        }

        private static void SetFolderId(FolderInfo folder, IManagementTreeNode newFolder)
        {
            ScopeNodeUtils.SetProperty(newFolder, NodeTagProperties.ITEM_ID, folder.FolderId.Id.ToString());
        }

        /// <summary>
        /// A null or empty name is shown as "Empty", so no node gets a blank label.
        /// </summary>
        private static string GetFolderName(FolderInfo folder)
        {
            var folderName = folder.Name;
            if (string.IsNullOrEmpty(folderName))
                folderName = "Empty";

            return folderName;
        }

        /// <summary>
        /// Searches depth-first and returns the node whose direct child carries the folder's id,
        /// setting foundNode to that child. Both are null when no node matches.
        /// </summary>
        private static IManagementTreeNode FindNodeAndParentInTreeView(IManagementTreeNode rootNode, FolderInfo folderInfo, out IManagementTreeNode foundNode)
        {
            foreach (IManagementTreeNode subNode in rootNode.ChildNodes)
            {
                var id = GetFolderId(subNode);
                if (id != null && id.Equals(folderInfo.FolderId))
                {
                    foundNode = subNode;
                    return rootNode;
                }

                var parent = FindNodeAndParentInTreeView(subNode, folderInfo, out foundNode);
                if (parent != null)
                {
                    return parent;
                }
            }
            foundNode = null;
            return null;
        }

        /// <summary>
        /// A null parent id means a top-level folder, so the root is returned. Otherwise the result
        /// is the first node in depth-first order whose id equals parentId.
        /// </summary>
        private static IManagementTreeNode FindFolderParent(IManagementTreeNode root, FolderId parentId)
        {
            if (parentId == null || root.ChildNodes == null)
            {
                return root;
            }

            foreach (IManagementTreeNode subNode in root.ChildNodes)
            {
                if (parentId.Equals(GetFolderId(subNode)))
                    return subNode;
                var parent = FindFolderParent(subNode, parentId);
                if (parent != null)
                {
                    return parent;
                }
            }
            return null;
        }

        #region Redo insertions of deleted nodes

        /// <summary>
        /// The insert index is the number of leading children whose label sorts before the new
        /// label, ignoring case. For example, with root children "Beta" and "Gamma", a new
        /// top-level "Alpha" gets index 0, min 1 raises it to 1, and it lands after "Beta"; a new
        /// "Zeta" gets index 2. The item is also added to the cache list, keeping the cache and the
        /// tree aligned.
        /// </summary>
        private static void InsertElementToTreeViewLexicographically<T>(int min, IManagementTreeNode rootNode, IManagementTreeNode node, ICollection<T> currentItems, T item)
        {
            int index = 0;
            var children = rootNode.ChildNodes;
            foreach (IManagementTreeNode subNode in children)
            {
                if (StringUtils.CompareIgnoreCase(subNode.DisplayName, node.DisplayName) >= 0)
                    break;
                index++;
            }
            // For new folders index may be computed as 0
            var newIndex = index < min ? index + min : index;
            children.Insert(newIndex, node);
            currentItems.Add(item);
        }

        #endregion Redo insertions of deleted nodes

        #endregion Helpers

        #endregion Public methods
    }
}
