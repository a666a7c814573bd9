/*
 * Defines the factory contract for management tree nodes. All four methods take the same server
 * address, display name, icon name, expand-icon flag and NodeType. They differ only in the content
 * attached to the node: a list view type, a view plus a control type, a titled message, or nothing
 * extra.
 */
namespace Ralsalia.Management.ClientLogic.Presentation {
  #region Namespace Imports

    using System;

    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Presenters;
    using global::Management.ClientCommon.Views;

    using Ralsalia.Common;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
  #endregion

    #region INodeCreator
    public interface INodeCreator {
        IManagementTreeNode CreateTreeNodeWithListView(string serverIp, string displayName, string iconName, bool hideExpendIcon, Type viewType, NodeType nodeType);
        IManagementTreeNode CreateTreeNodeWithView(string serverIp, string displayName, string iconName, bool hideExpendIcon, Type viewType, Type controlType, NodeType nodeType);
        IManagementTreeNode CreateTreeNodeWithMessage(string serverIp, string displayName, string iconName, bool hideExpendIcon, string title, string messageBody, NodeType nodeType);
        IManagementTreeNode CreateTreeNode(string serverIp, string displayName, string iconName, bool hideExpendIcon, NodeType nodeType);
    }
    #endregion
}
