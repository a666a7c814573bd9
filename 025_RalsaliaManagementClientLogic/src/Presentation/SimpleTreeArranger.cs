namespace Ralsalia.Management.ClientLogic.Presentation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using global::Management.ClientCommon.Views;
    using Ralsalia.Common;
    using Ralsalia.Management.Common;

    /// <summary>
    /// A Simple Tree arranger. This arranger implements basic logic
    /// concerning reloading the tree from the server and rebuild it. 
    /// </summary>
    public class SimpleTreeArranger
    {
        /// <summary>
        /// Dictionary of Collection List.
        /// </summary>
        private readonly IDictionary<string, IList<CollectionInfo>> currentCollectionsList = new Dictionary<string, IList<CollectionInfo>>();

        /// <summary>
        /// Dictionary of Role List.
        /// </summary>
        private readonly IDictionary<string, IList<RoleInfo>> currentRolesList = new Dictionary<string, IList<RoleInfo>>();

        /// <summary>
        /// Rebuilds the collection tree.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="collectionsListFromServer">The collections list from server.</param>
        /// <param name="serverIp">The server ip.</param>
        /// <param name="createCollectionNode">The create collection node.</param>
        /// <returns>Collection Node</returns>
        public IManagementTreeNode RebuildCollectionTree(IManagementTreeNode node, IList<CollectionInfo> collectionsListFromServer, string serverIp, Func<CollectionInfo, string, string, IManagementTreeNode> createCollectionNode)
        {
            // If the node has already been traversed, Remove the previous or existing Nodes from the tree.
            IList<CollectionInfo> collectionsList;

            // State is kept per server address, so trees for several servers are tracked apart.
            if (this.currentCollectionsList.TryGetValue(serverIp, out collectionsList))
            {
                // Items already known and still on the server are removed from the server list
                // here, so only new or changed items are added below.
                RemoveDeletedOrModifiedNodesFromTreeView(collectionsList, collectionsListFromServer, node, x => x.Name);
            }
            else
            {
                collectionsList = new List<CollectionInfo>();
                // On the first build for a server nothing is in the tree yet, so every server item
                // is added.
                this.currentCollectionsList.Add(serverIp, collectionsList);
            }

            // Add Nodes or elements to tree.
            AddNewOrModifiedNodesToTreeView(collectionsList, collectionsListFromServer, node, serverIp, x => x.Name, createCollectionNode, string.Compare);

            return node;
        }

        /// <summary>
        /// Rebuilds the roles tree.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="rolesListFromServer">The roles list from server.</param>
        /// <param name="serverIp">The server ip.</param>
        /// <param name="createRoleNode">The create role node.</param>
        /// <returns>Management Tree Node node</returns>
        public IManagementTreeNode RebuildRolesTree(IManagementTreeNode node, IList<RoleInfo> rolesListFromServer, string serverIp, Func<RoleInfo, string, string, IManagementTreeNode> createRoleNode)
        {
            // A null node is returned unchanged and no role state is recorded for the server.
            if (node == null)
            {
                return node;
            }

            // If the node has already been traversed, Remove the previous or existing Nodes from the tree.
            IList<RoleInfo> roles;

            // Save original order of roles items
            var desiredOrder = rolesListFromServer.Select(x => x.Name).ToList();

            if (this.currentRolesList.TryGetValue(serverIp, out roles))
            {
                RemoveDeletedOrModifiedNodesFromTreeView(roles, rolesListFromServer, node, x => x.Name);
            }
            else
            {
                roles = new List<RoleInfo>();
                this.currentRolesList.Add(serverIp, roles);
            }

            // Add Nodes or elements to tree.
            AddNewOrModifiedNodesToTreeView(roles, rolesListFromServer, node, serverIp, x => x.Name, createRoleNode, (oldNode, newNode) => MatchOriginalOrder(oldNode, newNode, desiredOrder));

            return node;
        }

        /// <summary>
        /// Matches original order.
        /// </summary>
        /// <param name="oldNode">The old node.</param>
        /// <param name="newNode">The new node.</param>
        /// <param name="desiredOrder">The desired order.</param>
        /// <returns>Index</returns>
        private int MatchOriginalOrder(string oldNode, string newNode, List<string> desiredOrder)
        {
            // A name not in the list gets -1, so it sorts before every listed name.
            int oldIndex = desiredOrder.IndexOf(oldNode);
            int newIndex = desiredOrder.IndexOf(newNode);
            // Negative means the existing node's name comes first in server order, so insertion
            // moves past it.
            return oldIndex - newIndex;
        }

        /// <summary>
        /// Adds the new or modified nodes to tree view.
        /// </summary>
        /// <typeparam name="T">Type of node</typeparam>
        /// <param name="currentItems">The current items.</param>
        /// <param name="itemsListFromServer">The items list from server.</param>
        /// <param name="rootNode">The root node.</param>
        /// <param name="serverIp">The server ip.</param>
        /// <param name="toName">To name.</param>
        /// <param name="createNode">The create node.</param>
        /// <param name="comparer">The comparer.</param>
        private static void AddNewOrModifiedNodesToTreeView<T>(ICollection<T> currentItems, IEnumerable<T> itemsListFromServer, IManagementTreeNode rootNode, string serverIp, Func<T, string> toName, Func<T, string, string, IManagementTreeNode> createNode, Func<string, string, int> comparer)
        {
            foreach (var item in itemsListFromServer)
            {
                string name = toName(item);
                if (String.IsNullOrEmpty(name))
                {
                    // Items with no name are shown as "Empty".
                    name = "Empty";
                }

                IManagementTreeNode node = createNode(item, name, serverIp);
                InsertElementToTreeViewSorted(rootNode, node, currentItems, item, comparer);
            }
        }

        /// <summary>
        /// Removes the deleted or modified nodes from tree view.
        /// </summary>
        /// <typeparam name="T">Type of node model object.</typeparam>
        /// <param name="currentItems">The current items.</param>
        /// <param name="itemsListFromServer">The items list from server.</param>
        /// <param name="rootNode">The root node.</param>
        /// <param name="toName">To name.</param>
        private static void RemoveDeletedOrModifiedNodesFromTreeView<T>(ICollection<T> currentItems, ICollection<T> itemsListFromServer, IManagementTreeNode rootNode, Func<T, string> toName)
        {
            IList<T> removedItems = new List<T>();
            foreach (T item in currentItems)
            {
                // Contains relies on the item type's equality, so an item with any changed value
                // counts as removed and is then added back.
                if (!itemsListFromServer.Contains(item))
                {
                    removedItems.Add(item);
                }
            }

            // Removal is done in a second loop because the collection cannot change while it is
            // enumerated.
            foreach (T item in removedItems)
            {
                currentItems.Remove(item);
                // Nodes are found by name, so two items with the same name share one tree node
                // match.
                RemoveNodeFromTreeView(rootNode, toName(item));
            }

            // This trims the server's list in place, so callers must pass a list they allow to be
            // changed.
            RemoveExisting(itemsListFromServer, currentItems);
        }

        /// <summary>
        /// Removes the existing.
        /// </summary>
        /// <typeparam name="T">Type of Item</typeparam>
        /// <param name="itemsListFromServer">The items list from server.</param>
        /// <param name="currentItems">The current items.</param>
        private static void RemoveExisting<T>(ICollection<T> itemsListFromServer, ICollection<T> currentItems)
        {
            IList<T> existingItems = new List<T>();
            foreach (T item in itemsListFromServer)
            {
                if (currentItems.Contains(item))
                {
                    existingItems.Add(item);
                }
            }

            foreach (T item in existingItems)
            {
                itemsListFromServer.Remove(item);
            }
        }

        /// <summary>
        /// Inserts the element to tree view sorted.
        /// </summary>
        /// <typeparam name="T">Type of items</typeparam>
        /// <param name="rootNode">The root node.</param>
        /// <param name="node">The node.</param>
        /// <param name="currentItems">The current items.</param>
        /// <param name="item">The item.</param>
        /// <param name="comparer">The comparer.</param>
        private static void InsertElementToTreeViewSorted<T>(IManagementTreeNode rootNode, IManagementTreeNode node, ICollection<T> currentItems, T item, Func<string, string, int> comparer)
        {
            int nodeIndex = 0;

            ITreeNodeCollection collection = rootNode.ChildNodes;

            foreach (IManagementTreeNode insertPoint in collection)
            {
                // The node goes before the first child the comparer ranks equal or later; if none,
                // it goes at the end.
                if (comparer(insertPoint.DisplayName, node.DisplayName) >= 0)
                {
                    break;
                }

                nodeIndex++;
            }

            collection.Insert(nodeIndex, node);
            // The item is recorded as current only once its node is in the tree.
            currentItems.Add(item);
        }

        /// <summary>
        /// Removes the node from tree view.
        /// </summary>
        /// <param name="rootNode">The root node.</param>
        /// <param name="caption">The caption.</param>
        private static void RemoveNodeFromTreeView(IManagementTreeNode rootNode, string caption)
        {
            IList<IManagementTreeNode> removedChildren = new List<IManagementTreeNode>();
            foreach (IManagementTreeNode node in rootNode.ChildNodes)
            {
                if (node.DisplayName == caption)
                {
                    removedChildren.Add(node);
                    // Only the first node with the caption is removed, even if several share it.
                    break;
                }
            }

            foreach (IManagementTreeNode node in removedChildren)
            {
                rootNode.ChildNodes.Remove(node);
            }
        }
    }
}
