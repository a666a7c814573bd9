/*
 * Wraps an MMC scope node so the rest of the client can build and drive the console tree through
 * IManagementTreeNode. MMC's refresh and action callbacks arrive in OnRefresh and OnSyncAction.
 * These pass them on to handlers registered through the RefreshView and RefreshNode events, or to
 * delegates given to AddAction. Each node carries a NodeType that is fixed at construction.
 */
using System;
using System.Diagnostics;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;
using Management.ClientCommon.Views;
using Microsoft.ManagementConsole;
using System.Diagnostics.CodeAnalysis;
using Management.ClientCommon;

namespace Ralsalia.Management.Adapters
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class MmcManagementTreeNodeAdapter : ScopeNode, IManagementTreeNode
    {

        /// <summary>
        /// Backing delegate for RefreshView; it stays null until a handler is added, which is why
        /// OnRefresh checks it before calling.
        /// </summary>
        private RefreshViewEventHandler refreshViewEvent;
        private Action refreshNodeEvent;

        private readonly NodeType nodeType;

        public MmcManagementTreeNodeAdapter(bool hideExpendIcon, NodeType nodeType) : base(hideExpendIcon)
        {
            this.nodeType = nodeType;
        }

        /// <summary>
        /// MMC calls this when the user refreshes the node, which needs the verb that
        /// AddRefreshAction enables. The base handling runs first, then view handlers get this node
        /// and the status, then node handlers run with no arguments.
        /// </summary>
        protected override void OnRefresh(AsyncStatus status)
        {
            base.OnRefresh(status);

            if (this.refreshViewEvent != null)
                this.refreshViewEvent(this, status);
            
            if (this.refreshNodeEvent != null)
                this.refreshNodeEvent();
        }

        /// <summary>
        /// Runs the delegate that AddAction stored as the action's Tag; an action whose Tag is not
        /// an Action gets only the base handling.
        /// </summary>
        protected override void OnSyncAction(SyncAction action, SyncStatus status)
        {
            base.OnSyncAction(action, status);
            Action act = action.Tag as Action;
            if (act != null) 
                act();
        }

        #region IManagementTreeNode Members

        public event RefreshViewEventHandler RefreshView
        {
            add { refreshViewEvent += value; }
            remove { refreshViewEvent -= value; }
        }

        public event Action RefreshNode
        {
            add { refreshNodeEvent += value; }
            remove { refreshNodeEvent -= value; }
        }


        /// <summary>
        /// Each call returns a new wrapper, but it wraps the live Children collection, so changes
        /// made through any wrapper reach the tree.
        /// </summary>
        public ITreeNodeCollection ChildNodes
        {
            get { return new MmcTreeNodeCollectionAdapter(Children); }
        }

        public IManagementSnapin Snapin
        {
            // Throws InvalidCastException unless the owning snap-in implements IManagementSnapin,
            // as ManagementSnapIn does.
            get { return (IManagementSnapin)SnapIn; }
        }

        /// <summary>
        /// Any exception while building or adding the message view is written to the trace and
        /// swallowed, so callers get no sign of failure.
        /// </summary>
        public void AddMessageNode(string title, string bodyText)
        {
            try
            {
                MessageViewDescription messageDescription =
                    new MessageViewDescription(title, bodyText, MessageViewIcon.Information);
                messageDescription.DisplayName = title;
                ViewDescriptions.Add(messageDescription);
                // Keeps the first description as the default view, so later additions do not
                // change what the node shows first.
                ViewDescriptions.DefaultIndex = 0;
            } catch (Exception e)
            {
                Trace.WriteLine("Failed to add Message node: "+ e);
            }
        }


        public void Add(string displayName, Type viewType, Type controlType)
        {
            ViewDescriptionCollection viewCollection = ViewDescriptions;
            FormViewDescription node = new FormViewDescription();
            node.DisplayName = displayName;
            node.ViewType = viewType;
            node.ControlType = controlType;
            viewCollection.Add(node);
            ViewDescriptions.DefaultIndex = 0;
        }

        public void AddAction(string description, int index, Action action)
        {
            // The description is used as both title and description; the delegate is stored as the
            // SyncAction's Tag, which OnSyncAction reads back and runs.
            ActionsPaneItems.Add(new SyncAction(description, description, index, action));
        }

        public void AddRefreshAction()
        {
            // The bitwise OR keeps any verbs that are already enabled.
            EnabledStandardVerbs |= StandardVerbs.Refresh;
        }

        public NodeType Type
        {
            get { return nodeType; }
        }

        /// <summary>
        /// These explicit members forward the interface properties to the ScopeNode properties of
        /// the same name.
        /// </summary>
        object IManagementTreeNode.Tag {
            get {
                return Tag;
            }

            set {
                Tag = value;
            }
        }

        string IManagementTreeNode.DisplayName {
            get {
                return DisplayName;
            }

            set {
                DisplayName = value;
            }
        }

        int IManagementTreeNode.SelectedImageIndex {
            get {
                return SelectedImageIndex;
            }

            set {
                SelectedImageIndex = value;
            }
        }

        int IManagementTreeNode.ImageIndex {
            get {
                return ImageIndex;
            }

            set {
                ImageIndex = value;
            }
        }
        #endregion
    }
}
