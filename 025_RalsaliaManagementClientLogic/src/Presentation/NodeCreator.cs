/*
 * Builds management tree nodes for one server. Every creation path goes through CreateTreeNode,
 * which makes the node and tags it with the server IP property. The variants then attach either a
 * view of a given type or a message node.
 */
using System;
using Management.ClientCommon;
using Management.ClientCommon.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class NodeCreator : INodeCreator
    {
        private readonly IManagementSnapin snapin;

        public NodeCreator(IManagementSnapin snapin)
        {
            this.snapin = snapin;
        }

        public IManagementTreeNode CreateTreeNodeWithListView(string serverIp, string displayName, string iconName, bool hideExpendIcon, Type viewType, NodeType nodeType)
        {
            // A list container is used as the control type for the view.
            return
                CreateTreeNodeWithView(serverIp, displayName, iconName, hideExpendIcon, viewType,
                                       ClientEnvironment.NodeTypes.ListContainerType, nodeType);
        }

        public IManagementTreeNode CreateTreeNodeWithView(string serverIp, string displayName, string iconName, bool hideExpendIcon, Type viewType, Type controlType, NodeType nodeType)
        {
            var node = CreateTreeNode(serverIp, displayName, iconName, hideExpendIcon, nodeType);
            node.Add(displayName, viewType, controlType);
            return node;
        }

        public IManagementTreeNode CreateTreeNodeWithMessage(string serverIp, string displayName, string iconName, bool hideExpendIcon, string title, string messageBody,
                                                       NodeType nodeType)
        {
            var node = CreateTreeNode(serverIp, displayName, iconName, hideExpendIcon, nodeType);
            node.AddMessageNode(title, messageBody);
            return node;
        }

        public IManagementTreeNode CreateTreeNode(string serverIp, string displayName, string iconName, bool hideExpendIcon, NodeType nodeType)
        {
            // The same iconName is passed for both icon arguments.
            var node = ClientEnvironment.NodeTypes.CreateManagementTreeNode(snapin, hideExpendIcon, displayName, iconName, iconName, nodeType, serverIp);
            // The server IP is stored both as a creation argument and as a tag property on the
            // node.
            ScopeNodeUtils.SetProperty(node, NodeTagProperties.SERVER_IP, serverIp);
            return node;
        }
    }
}
