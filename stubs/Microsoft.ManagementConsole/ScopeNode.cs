// Stand-in for the MMC 3.0 snap-in framework (Microsoft.ManagementConsole): scope nodes, views,
// actions and view descriptions, with only the members the snap-in calls. The console's clicks are
// reached through the public Raise... members.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.ManagementConsole
{
    [Flags]
    public enum StandardVerbs { None = 0, Paste = 0x20, Refresh = 0x100 }

    public enum MessageViewIcon { None, Error, Question, Warning, Information }

    public class ActionsPaneItem
    {
        public object Tag { get; set; }
    }

    public class SyncAction : ActionsPaneItem
    {
        public SyncAction(string displayName, string description, int imageIndex, object tag)
        {
            DisplayName = displayName;
            Description = description;
            ImageIndex = imageIndex;
            Tag = tag;
            Enabled = true;
            Visible = true;
        }

        public string DisplayName { get; set; }
        public string Description { get; set; }
        public int ImageIndex { get; set; }
        public bool Enabled { get; set; }
        public bool Visible { get; set; }
    }

    public class ActionSeparator : ActionsPaneItem { }

    public class ActionGroup : ActionsPaneItem
    {
        public ActionGroup(string displayName, string description)
        {
            DisplayName = displayName;
            Description = description;
            Items = new ActionsPaneItemCollection();
        }

        public string DisplayName { get; set; }
        public string Description { get; set; }
        public ActionsPaneItemCollection Items { get; private set; }
    }

    public class ActionsPaneItemCollection : List<ActionsPaneItem> { }

    public abstract class ViewDescription
    {
        public string DisplayName { get; set; }
        public Type ViewType { get; set; }
    }

    public class MessageViewDescription : ViewDescription
    {
        public MessageViewDescription() { }

        public MessageViewDescription(string displayName, string bodyText, MessageViewIcon iconId)
        {
            DisplayName = displayName;
            BodyText = bodyText;
            IconId = iconId;
        }

        public string BodyText { get; set; }
        public MessageViewIcon IconId { get; set; }
    }

    public class FormViewDescription : ViewDescription
    {
        public Type ControlType { get; set; }
    }

    public class ViewDescriptionCollection : List<ViewDescription>
    {
        public int DefaultIndex { get; set; }
    }

    public class ScopeNode
    {
        public ScopeNode(bool hideExpandIcon)
        {
            HideExpandIcon = hideExpandIcon;
            Children = new ScopeNodeCollection(this);
            ViewDescriptions = new ViewDescriptionCollection();
            ActionsPaneItems = new ActionsPaneItemCollection();
        }

        public bool HideExpandIcon { get; private set; }
        public string DisplayName { get; set; }
        public int ImageIndex { get; set; }
        public int SelectedImageIndex { get; set; }
        public object Tag { get; set; }
        public ScopeNode Parent { get; internal set; }
        public ScopeNodeCollection Children { get; private set; }
        public ViewDescriptionCollection ViewDescriptions { get; private set; }
        public ActionsPaneItemCollection ActionsPaneItems { get; private set; }
        public StandardVerbs EnabledStandardVerbs { get; set; }

        private SnapIn snapIn;

        public SnapIn SnapIn
        {
            get { return snapIn ?? (Parent != null ? Parent.SnapIn : null); }
            internal set { snapIn = value; }
        }

        protected virtual void OnRefresh(AsyncStatus status) { }
        protected virtual void OnSyncAction(SyncAction action, SyncStatus status) { }

        /// <summary>
        /// What the console does when it shows the node's view at the given index: it creates the
        /// view for this node (and, for a form view, the control of the description's ControlType),
        /// then initializes and shows it.
        /// </summary>
        public View ShowView(int index)
        {
            ViewDescription description = ViewDescriptions[index];
            View.creatingFor = this;
            View view;
            try
            {
                view = (View)Activator.CreateInstance(description.ViewType);
            }
            finally
            {
                View.creatingFor = null;
            }
            var form = description as FormViewDescription;
            if (form != null)
                ((FormView)view).Control = Activator.CreateInstance(form.ControlType);
            view.RaiseInitialize();
            view.RaiseShow();
            return view;
        }

        public void RaiseRefresh() { OnRefresh(new AsyncStatus()); }
        public void RaiseSyncAction(SyncAction action) { OnSyncAction(action, new SyncStatus()); }
    }

    public class ScopeNodeCollection : IEnumerable
    {
        private readonly List<ScopeNode> nodes = new List<ScopeNode>();
        private readonly ScopeNode owner;

        internal ScopeNodeCollection(ScopeNode owner) { this.owner = owner; }

        public void Add(ScopeNode node) { Insert(nodes.Count, node); }

        public void Insert(int index, ScopeNode node)
        {
            node.Parent = owner;
            nodes.Insert(index, node);
        }

        public void Remove(ScopeNode node)
        {
            if (nodes.Remove(node))
                node.Parent = null;
        }

        public IEnumerator GetEnumerator() { return nodes.GetEnumerator(); }
    }

    /// <summary>
    /// A result-pane view; the console builds it for the node it shows (ScopeNode.ShowView).
    /// </summary>
    public abstract class View
    {
        [ThreadStatic] internal static ScopeNode creatingFor;

        protected View()
        {
            ScopeNode = creatingFor;
        }

        public ScopeNode ScopeNode { get; private set; }
        public SnapIn SnapIn { get { return ScopeNode != null ? ScopeNode.SnapIn : null; } }
        public ActionsPaneItemCollection ActionsPaneItems { get; } = new ActionsPaneItemCollection();

        /// <summary>The node the console was asked to select.</summary>
        public ScopeNode SelectedScopeNode { get; private set; }

        public void SelectScopeNode(ScopeNode node) { SelectedScopeNode = node; }

        protected virtual void OnInitialize(AsyncStatus status) { }
        protected virtual void OnShow() { }
        protected virtual void OnHide() { }
        protected virtual void OnShutdown(SyncStatus status) { }
        protected virtual void OnSyncAction(SyncAction action, SyncStatus status) { }

        public void RaiseInitialize() { OnInitialize(new AsyncStatus()); }
        public void RaiseShow() { OnShow(); }
        public void RaiseHide() { OnHide(); }
        public void RaiseShutdown() { OnShutdown(new SyncStatus()); }
        public void RaiseSyncAction(SyncAction action) { OnSyncAction(action, new SyncStatus()); }
    }

    public class MessageView : View { }

    /// <summary>
    /// A view that shows a WinForms control, which the console creates from the description's
    /// ControlType. Typed object here (the console's own is a Control) so that a view can be
    /// driven without a display.
    /// </summary>
    public class FormView : View
    {
        public object Control { get; internal set; }
    }
}
