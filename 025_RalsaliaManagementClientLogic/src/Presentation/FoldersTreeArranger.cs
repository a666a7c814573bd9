/*
 * Builds a sorted tree of check-box items from a flat folder list, and later reads the checked
 * folder ids back out of such a tree. CreateTreeStructure keys a tree item for each FolderInfo by
 * its FolderId and links each item under its parent, or into the root list when Parent is null. It
 * then calls Initialize on each root, sorts the roots and every child list by name, and sets check
 * marks and expansion from the set of selected profile folders. GetSelectedFolderIds walks the
 * same kind of tree and collects the ids of items that are checked or indeterminate.
 */
#region

using System.Collections.Generic;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

#endregion

namespace Ralsalia.Management.ClientLogic.Presentation
{
    /// <summary>
    /// Provides a static implementation for arranging folder trees.
    /// </summary>
    public class FoldersTreeArranger
    {
        /// <summary>
        /// Orders items by Name using CompareTo; used for the root list and for every node's child
        /// list.
        /// </summary>
        private static readonly System.Comparison<ICheckBoxTreeViewItem> Comparison =
            (x, y) => x.Name.CompareTo(y.Name);

        /// <summary>
        /// Creates a tree structure from a given list of folders and sets the check marks according to a list of selected folders.
        /// </summary>
        /// <param name="folders">The folders to insert into the tree structure.</param>
        /// <param name="profileFolders">A list of selected folders.</param>
        /// <returns>A list of the roots of the tree structure.</returns>
        public static IList<ICheckBoxTreeViewItem> CreateTreeStructure(IList<FolderInfo> folders,
                                                                        IList<FolderId> profileFolders)
        {
            // Dictionary.Add throws ArgumentException on a duplicate key, so profileFolders must
            // not repeat an id; the value is never read, so the dictionary serves only as a lookup
            // set.
            Dictionary<FolderId, FolderId> profileFoldersHash = PrepareProfileFoldersHash(profileFolders);
            // Duplicate FolderIds in folders also throw here.
            Dictionary<FolderId, ICheckBoxTreeViewItem> folderNodesHash = PreperTreeNodesHash(folders);
            var result = new List<ICheckBoxTreeViewItem>();

            // Dictionary value order is not defined, so children are linked in arbitrary order;
            // the sorts below fix the display order. Every non-null Parent must be the FolderId of
            // some folder in the list, or the indexer throws KeyNotFoundException.
            foreach (ICheckBoxTreeViewItem node in folderNodesHash.Values)
            {
                FolderId parentId = ((FolderInfo) node.Tag).Parent;
                if (parentId == null)
                {
                    result.Add(node);
                }
                else
                {
                    folderNodesHash[parentId].Children.Add(node);
                }
            }

            foreach (ICheckBoxTreeViewItem root in result)
            {
                // Runs only after every node has been linked, so each root sees its full subtree.
                root.Initialize();
            }

            result.Sort(Comparison);
            // Leaves are sorted too; their child lists are simply empty.
            foreach (ICheckBoxTreeViewItem folderNode in folderNodesHash.Values)
            {
                folderNode.Children.Sort(Comparison);
            }
            // Check marks are applied last, once the tree is complete, because a parent's state
            // depends on all of its children.
            SetCheckedMode(result, profileFoldersHash);

            return result;
        }

        private static void SetCheckedMode(IEnumerable<ICheckBoxTreeViewItem> roots,
                                           IDictionary<FolderId, FolderId> profileFoldersHash)
        {
            foreach (ICheckBoxTreeViewItem rootFolder in roots)
            {
                bool someChildChecked;
                SetCheckedMode(rootFolder, profileFoldersHash, out someChildChecked);
            }
        }

        /// <summary>
        /// Recursive post-order pass. A leaf is checked exactly when its id is selected. A parent
        /// that is itself selected becomes true when all children are true, or null (indeterminate)
        /// otherwise. Example: selected A with children B (selected) and C (not selected) gives B
        /// true, C false, A null, and A expanded.
        /// </summary>
        private static bool? SetCheckedMode(ICheckBoxTreeViewItem treeItem,
                                            IDictionary<FolderId, FolderId> profileFoldersHash, out bool someChildChecked)
        {
            if (treeItem.Children.Count == 0)
            {
                treeItem.IsChecked = profileFoldersHash.ContainsKey(((FolderInfo) treeItem.Tag).FolderId);
                // GetValueOrDefault() && HasValue is simply IsChecked == true.
                someChildChecked = treeItem.IsChecked.GetValueOrDefault() && treeItem.IsChecked.HasValue;
                return treeItem.IsChecked;
            }

            bool childAllChecked = true;
            bool someChecked = false;
            foreach (ICheckBoxTreeViewItem item in treeItem.Children)
            {
                bool? result = SetCheckedMode(item, profileFoldersHash, out someChildChecked);
                var childChecked = result.GetValueOrDefault() && result.HasValue;
                childAllChecked &= childChecked;
                someChecked |= someChildChecked;
            }

            // A parent that is not in the selection keeps whatever IsChecked value it already had;
            // only selected parents are set here.
            if (profileFoldersHash.ContainsKey(((FolderInfo) treeItem.Tag).FolderId))
            {
                treeItem.IsChecked = childAllChecked ? true : (bool?) null;
            }

            // A node is expanded when some descendant leaf is checked; the node's own check state
            // does not count toward this.
            treeItem.IsExpanded = someChecked;
            someChildChecked = someChecked;
            return treeItem.IsChecked;
        }

        private static Dictionary<FolderId, ICheckBoxTreeViewItem> PreperTreeNodesHash(
            IEnumerable<FolderInfo> folders)
        {
            var folderNodesHash = new Dictionary<FolderId, ICheckBoxTreeViewItem>();
            foreach (FolderInfo folderInfo in folders)
            {
                ICheckBoxTreeViewItem treeItem = ClientEnvironment.CreateCheckBoxTreeItem(folderInfo.Name,
                                                                                           folderInfo);
                folderNodesHash.Add(folderInfo.FolderId, treeItem);
            }
            return folderNodesHash;
        }

        private static Dictionary<FolderId, FolderId> PrepareProfileFoldersHash(
            IEnumerable<FolderId> profileFolders)
        {
            var profileFoldersHash = new Dictionary<FolderId, FolderId>();
            foreach (var profileFolder in profileFolders)
            {
                profileFoldersHash.Add(profileFolder, profileFolder);
            }
            return profileFoldersHash;
        }

        /// <summary>
        /// Returns a list of ids of folders that are currently selected in the tree.
        /// </summary>
        /// <param name="roots">The roots of the tree.</param>
        /// <returns>A list of ids of folders that are currently selected in the tree.</returns>
        public static IList<FolderId> GetSelectedFolderIds(IEnumerable<ICheckBoxTreeViewItem> roots)
        {
            var result = new List<FolderId>();
            foreach (var rootItem in roots)
            {
                GetSelectedFolderIds(result, rootItem);
            }
            return result;
        }

        private static void GetSelectedFolderIds(ICollection<FolderId> folderIds,
                                                 ICheckBoxTreeViewItem checkBoxTreeViewItem)
        {
            bool? checkedState = checkBoxTreeViewItem.IsChecked;
            // Both true and null (indeterminate) count as selected, so partly checked parents are
            // returned too. The children are always visited, even under an unchecked item.
            if (checkedState.GetValueOrDefault() || checkedState == null)
            {
                folderIds.Add(((FolderInfo) checkBoxTreeViewItem.Tag).FolderId);
            }

            foreach (var child in checkBoxTreeViewItem.Children)
            {
                GetSelectedFolderIds(folderIds, child);
            }
        }
    }
}
