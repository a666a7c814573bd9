using System;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Microsoft.ManagementConsole;
using Ralsalia.Management.ClientLogic;
using Ralsalia.Management.Common;
using Ralsalia.Management.ControlContainers;

namespace Ralsalia.Management.Adapters
{
    /// <summary>
    /// The MMC form view that hosts one client view: it creates the view when the console shows the
    /// node, serves as the view's environment, and forwards the console's calls to it. The view's
    /// control is the one its container (the description's ControlType) holds.
    /// </summary>
    public class MmcViewAdapter<TView> : FormView, ITreeNodeViewEnvironment
        where TView : IManagementView, new()
    {
        private TView view;
        private IPresenter presenter;

        public TView View
        {
            get { return view; }
        }

        public IPresenter Presenter
        {
            get { return presenter; }
        }

        protected override void OnInitialize(AsyncStatus status)
        {
            base.OnInitialize(status);
            view = new TView();
            var treeNodeView = view as ITreeNodeView;
            if (treeNodeView != null)
                treeNodeView.ViewEnvironment = this;
            else
                view.ViewEnvironment = this;
            // The list views take their control here, before OnInitialize builds on it.
            view.OnInitializeControl();
            presenter = view.OnInitialize();
        }

        protected override void OnShow()
        {
            base.OnShow();
            view.OnShow();
        }

        protected override void OnHide()
        {
            base.OnHide();
            view.OnHide();
        }

        protected override void OnShutdown(SyncStatus status)
        {
            base.OnShutdown(status);
            var node = ScopeNode as MmcManagementTreeNodeAdapter;
            if (node != null)
                node.RefreshView -= OnNodeRefresh;
            view.OnShutdown();
        }

        /// <summary>
        /// The actions added below carry their delegate as the tag; the view runs it.
        /// </summary>
        protected override void OnSyncAction(SyncAction action, SyncStatus status)
        {
            base.OnSyncAction(action, status);
            var act = action.Tag as Action;
            if (act != null)
                view.OnSyncAction(act);
        }

        private void OnNodeRefresh(object source, AsyncStatus status)
        {
            view.OnRefresh();
        }

        #region ITreeNodeViewEnvironment Members

        /// <summary>
        /// The server address is the SERVER_IP tag of this node or of its nearest ancestor.
        /// </summary>
        public string ServerIP
        {
            get
            {
                for (ScopeNode node = ScopeNode; node != null; node = node.Parent)
                {
                    string serverIp = ScopeNodeUtils.GetProperty(node as IManagementTreeNode, NodeTagProperties.SERVER_IP);
                    if (serverIp != null)
                        return serverIp;
                }
                return null;
            }
        }

        public IContainerControl ContainerControl
        {
            get { return ((IViewContainer)Control).ContainerControl; }
        }

        public IManagementSnapin Snapin
        {
            get { return (IManagementSnapin)SnapIn; }
        }

        public IClientAction AddTreeViewNodeAction(string name, string description, Action raiser)
        {
            return AddTreeViewNodeAction(ActionsPaneItems.Count, name, description, raiser);
        }

        public IClientAction AddTreeViewNodeAction(IClientActionGroup group, string name, string description, Action raiser)
        {
            var action = new MmcSyncActionAdapter(new SyncAction(name, description, -1, raiser));
            group.AddAction(action);
            return action;
        }

        public IClientAction AddTreeViewNodeAction(int index, string name, string description, Action raiser)
        {
            var action = new SyncAction(name, description, -1, raiser);
            ActionsPaneItems.Insert(index, action);
            return new MmcSyncActionAdapter(action);
        }

        public IClientActionGroup AddTreeViewNodeActionGroup(string name, string description)
        {
            var group = new ActionGroup(name, description);
            ActionsPaneItems.Add(group);
            return new MmcActionGroupAdapter(group);
        }

        public void GoToNode(NodeType nodeType)
        {
            SelectScopeNode((ScopeNode)Snapin.Loader.TreePresenter.GetNode(nodeType, ServerIP));
        }

        public string NodeDisplayName
        {
            get { return ScopeNode.DisplayName; }
            set { ScopeNode.DisplayName = value; }
        }

        /// <summary>
        /// Takes this view's description off its node.
        /// </summary>
        public void RemoveView()
        {
            ScopeNode.ViewDescriptions.RemoveAll(description => description.ViewType == GetType());
        }

        /// <summary>
        /// The node's Refresh verb then refreshes this view too.
        /// </summary>
        public void ShowRefreshActionInTreeViewNode()
        {
            ScopeNode.EnabledStandardVerbs |= StandardVerbs.Refresh;
            var node = ScopeNode as MmcManagementTreeNodeAdapter;
            if (node != null)
                node.RefreshView += OnNodeRefresh;
        }

        public void ShowPasteActionInTreeViewNode()
        {
            ScopeNode.EnabledStandardVerbs |= StandardVerbs.Paste;
        }

        public int GetNodeTag(NodeTagProperties property)
        {
            return int.Parse(GetNodeTagAsString(property));
        }

        public string GetNodeTagAsString(NodeTagProperties property)
        {
            return ScopeNodeUtils.GetProperty(GetNode(), property);
        }

        public IManagementTreeNode GetNode()
        {
            return (IManagementTreeNode)ScopeNode;
        }

        public void AddSeparator()
        {
            ActionsPaneItems.Add(new ActionSeparator());
        }

        public void AddSeparator(int index)
        {
            ActionsPaneItems.Insert(index, new ActionSeparator());
        }

        #endregion
    }
}
