namespace Ralsalia.Management.ClientLogic.Views
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Ralsalia.Common;
    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Presenters;
    using global::Management.ClientCommon.Views;
    using global::Management.ClientCommon.Windows;

    /// <summary>
    /// Provide to use those control which are used for item managements, i.e. CreateItem, DeleteItem etc.
    /// <typeparam name="T">Type of the list item data</typeparam>
    /// </summary>
    public abstract class StandardListView<T> : SimpleListView<T>, ITreeNodeListView<T>
        where T : class
    {
        private ITreeNodeViewEnvironment viewEnvironment;

        #region Abstract methods

        /// <summary>Gets the type name.</summary>
        /// <remarks>2016. 09. 14.</remarks>
        /// <param name="isMultiple">true if is multiple.</param>
        /// <returns>The type name.</returns>
        protected abstract string GetTypeName(bool isMultiple);

        #endregion

        #region Properties

        /// <summary>Gets or sets the context menu.</summary>
        /// <value>The context menu.</value>
        protected IClientContextMenu ContextMenu { get; private set; }

        #endregion

        #region ManagementView overrides

        /// <summary>
        /// Called when [initialize].
        /// </summary>
        /// <returns>
        /// IPresenter
        /// </returns>
        public override IPresenter OnInitialize()
        {
            // The base initialisation runs first, so the list control exists, with its refresh
            // handler attached once, before the toolbar button is added.
            IPresenter presenter = base.OnInitialize();

            // add Refresh action
            AddToolbarAction(
                   ManagementStrings.Refresh(),
                   new Action(InvokeOnRefreshAction),
                   ToolbarIcon.Refresh);

            // enable the refresh action in treeview
            ViewEnvironment.ShowRefreshActionInTreeViewNode();
            return presenter;
        }

        /// <summary>
        /// Gets or sets the view environment.
        /// </summary>
        public ITreeNodeViewEnvironment ViewEnvironment
        {
            get
            {
                return this.viewEnvironment;
            }

            set
            {
                this.viewEnvironment = value;
                // The base class gets the same environment as this class, so code on either side
                // sees one consistent tree node environment. Assigning only the field would leave
                // the base view pointing at the previous value.
                base.ViewEnvironment = value;
            }
        }

        /// <summary>
        /// Inits the list view.
        /// </summary>
        protected override void InitListView()
        {
            // show the views name
            ((IContainerControl)dataListControl).ViewName =
                ViewEnvironment.GetNode().DisplayName.Split('(')[0];

            // set extended selectionmode to user to select more items
            dataListControl.SetSelectionModeExtended();

            // raise managementpresenter update if ViewPresenter selectionchanged is also raised and is blocked by ViewPresenter.RefreshSelectedItemsBlocked
            dataListControl.ListViewSelectionChanged += OnSelectionChanged;

            // init all view related actions
            this.InitActions();

            // create context menu for item selection
            this.ContextMenu = ClientEnvironment.FormFactory.CreateContextMenu();
            // The context menu is attached to the list control before it is disabled. Items added
            // later go into this same menu instance.
            this.dataListControl.ListViewContextMenu = ContextMenu;
            // The menu starts disabled, because nothing is selected when the list is first built.
            // OnSelectionChanged turns it on once the selection count is non-zero.
            this.ContextMenu.Enabled = false;
            // This reads the backing field directly. Both it and the ViewEnvironment property
            // return the same value, because the setter writes both at once.
            int currentId = viewEnvironment.GetNodeTag(NodeTagProperties.ITEM_ID);
            // Saved settings are looked up by server address, concrete view type and the current
            // node's item id. Two nodes of the same view type on one server therefore keep
            // separate column and search settings.
            this.ListUserSettings = ViewEnvironment.Snapin.Loader.UserSettings(ViewEnvironment.ServerIP, this.GetType(), currentId);
            // When settings exist, the stored columns and quick search text replace the defaults.
            // The default columns are not added in that case, so no column is added twice.
            if (ListUserSettings != null)
            {
                this.columns = ListUserSettings.Columns;
                dataListControl.QuickSearch = ListUserSettings.PageProperties.QuickSearchString;
            }
            else
            {
                // With no saved settings, a settings object is created from the current Columns
                // and the default sort, order and filter. After that, the default columns are
                // added.
                this.ListUserSettings = ViewEnvironment.Snapin.Loader.CreateViewSettings(ViewEnvironment.ServerIP, this.GetType(), currentId, Columns, DefaultSortBy, DefaultOrder, DefaultApplicationFilter);
                this.AddColumns(DefaultColumns);
            }

            // Both branches leave ListUserSettings non-null, so PageProperties is always taken
            // from the settings object. This must come before InitColumnManagement, which reads
            // PageProperties.SortBy and Order.
            this.PageProperties = ListUserSettings.PageProperties;

            // Runs last because it needs both the columns and the page properties set above.
            this.InitColumnManagement();
        }

        /// <summary>Closes this instance.</summary>
        /// <remarks>2016. 09. 14.</remarks>
        public override void Close()
        {
            // unregister from events
            this.dataListControl.ListViewSelectionChanged -= OnSelectionChanged;

            base.Close();
        }

        /// <summary>
        /// The wizard column management to use.
        /// </summary>
        protected override void InitColumnManagement()
        {
            this.columnManagement.Init(this.Columns, PageProperties.SortBy, this.PageProperties.Order, true);
        }
        #endregion

        #region Control users can use to add codes

        /// <summary>
        /// Get treeview nodes display name.
        /// </summary>
        protected string ScopeNodeDisplayName
        {
            get
            {
                return this.ViewEnvironment.NodeDisplayName;
            }
        }

        #endregion

        #region Inherited events

        /// <summary>
        /// On Selection Changed enable or disable toplevel action if needed.
        /// </summary>
        protected override void OnSelectionChanged()
        {
            // The count is pushed to the list control and then used to enable the context menu.
            // Zero selected items disables the whole menu.
            var selectedCount = this.dataListControl.SelectedItemsCount();
            this.dataListControl.SelectedElements = selectedCount;
            this.ContextMenu.Enabled = selectedCount != 0;
        }

        #endregion

        #region Methods that generates action types

        /// <summary>Adds the selection action group.</summary>
        /// <remarks>2016. 09. 14.</remarks>
        /// <param name="displayName">Display name.</param>
        /// <returns>An IClientActionGroup.</returns>
        protected IClientActionGroup AddSelectionActionGroup(string displayName)
        {
            var action = ClientEnvironment.FormFactory.CreateActionGroup(displayName);
            this.ContextMenu.AddActionGroup(action);
            return action;
        }

        /// <summary>
        /// Add a context menu item to both the context menu and toolbar. It is only enabled while you reach an item
        /// in the list.
        /// </summary>
        /// <param name="index">The index of the item in the context menu and toolbar.</param>
        /// <param name="displayName">The name of the action item.</param>
        /// <param name="actionEventRaiser">The click event of the item.</param>
        /// <param name="icon">The icon in the toolbar.</param>
        /// <returns>IClientAction</returns>
        protected IClientAction AddListViewItemContextMenuAndToolbarAction(int index, string displayName, Action actionEventRaiser, ToolbarIcon icon)
        {
            IClientAction contextMenuAction = this.AddListViewItemContextMenuAction(index, displayName, actionEventRaiser);
            // The toolbar position is one more than the context menu index. Index 0 in the menu
            // becomes toolbar slot 1.
            var toolbarButton = ((IContainerWithToolbarControl)this.dataListControl).AddToolbarButton(index + 1, displayName, icon, actionEventRaiser);
            // The toolbar button starts disabled to match the context menu, which is disabled
            // until an item is selected.
            var toolbarAction = new ButtonAction(toolbarButton) { Enabled = false };
            // Wrapping both actions lets a caller enable or disable the menu item and the toolbar
            // button with a single action.
            var compositeAction = new CompositeAction(
                    new List<IClientAction>
                            {
                                contextMenuAction,
                                toolbarAction
                            });

            return compositeAction;
        }

        /// <summary>
        /// Add a context menu item to both the context menu and toolbar. It is only enabled while you reach an item
        /// in the list.
        /// </summary>
        /// <param name="actionGroup">IClientActionGroup instance which represents an item in the context menu.</param>
        /// <param name="displayName">The name of the item.</param>
        /// <param name="actionEventRaiser">The action which is invoked while to click the action item.</param>
        /// <param name="icon">The icon in the toolbar.</param>
        /// <returns>IClientAction</returns>
        protected IClientAction AddListViewItemContextMenuAndToolbarAction(IClientActionGroup actionGroup, string displayName, Action actionEventRaiser, ToolbarIcon icon)
        {
            // The menu item goes into the given group instead of directly into the context menu.
            IClientAction contextMenuAction = this.AddListViewItemContextMenuAction(actionGroup, displayName, actionEventRaiser);
            // No index is given here, so the toolbar button is appended to the end of the toolbar.
            var toolbarButton = ((IContainerWithToolbarControl)this.dataListControl).AddToolbarButton(displayName, icon, actionEventRaiser);
            var toolbarAction = new ButtonAction(toolbarButton) { Enabled = false };
            var compositeAction = new CompositeAction(
                    new List<IClientAction>
                            {
                                contextMenuAction,
                                toolbarAction
                            });

            return compositeAction;
        }

        /// <summary>
        /// Add a context menu item to both the context menu and toolbar. It is only enabled while you reach an item
        /// in the list.
        /// </summary>
        /// <param name="displayName">The name of the item.</param>
        /// <param name="actionEventRaiser">The action which is invoked while you click the item.</param>
        /// <param name="icon">The icon in the toolbar.</param>
        /// <returns>IClientAction</returns>
        protected IClientAction AddListViewItemContextMenuAndToolbarAction(string displayName, Action actionEventRaiser, ToolbarIcon icon)
        {
            IClientAction contextMenuAction = this.AddListViewItemContextMenuAction(displayName, actionEventRaiser);
            // The button is appended, and like the menu item it starts disabled until a selection
            // enables it.
            var toolbarButton = ((IContainerWithToolbarControl)this.dataListControl).AddToolbarButton(displayName, icon, actionEventRaiser);
            var toolbarAction = new ButtonAction(toolbarButton) { Enabled = false };

            var compositeAction = new CompositeAction(
                    new List<IClientAction>
                            {
                                contextMenuAction,
                                toolbarAction
                            });

            return compositeAction;
        }

        /// <summary>
        /// Add a context menu item to the list. It is only enabled while you reach an item in the list.
        /// </summary>
        /// <param name="displayName">The name of the item.</param>
        /// <param name="actionEventRaiser">The action which is invoked while you click the item.</param>
        /// <returns>IClientAction</returns>
        protected IClientAction AddListViewItemContextMenuAction(string displayName, Action actionEventRaiser)
        {
            var action = ClientEnvironment.FormFactory.CreateClientAction(displayName, actionEventRaiser);
            this.ContextMenu.AddAction(action);
            return action;
        }

        /// <summary>
        /// Add a context menu item to the list. It is only enabled while you reach an item in the list.
        /// </summary>
        /// <param name="index">The index of the item in the context menu.</param>
        /// <param name="displayName">The name of the item.</param>
        /// <param name="actionEventRaiser">The action which is invoked while you click the item.</param>
        /// <returns>IClientAction</returns>
        private IClientAction AddListViewItemContextMenuAction(int index, string displayName, Action actionEventRaiser)
        {
            var action = ClientEnvironment.FormFactory.CreateClientAction(displayName, actionEventRaiser);
            // Inserting at an index, unlike AddAction, places the item at a fixed position among
            // existing menu entries.
            this.ContextMenu.InsertAction(index, action);
            return action;
        }

        /// <summary>
        /// Add a context menu item to the list. It is only enabled while you reach an item in the list.
        /// </summary>
        /// <param name="actionGroup">IClientActionGroup instance which represents an item in the context menu.</param>
        /// <param name="displayName">The name of the item.</param>
        /// <param name="actionEventRaiser">The action which is invoked while you click the item.</param>
        /// <returns>IClientAction</returns>
        protected IClientAction AddListViewItemContextMenuAction(IClientActionGroup actionGroup, string displayName, Action actionEventRaiser)
        {
            var action = ClientEnvironment.FormFactory.CreateClientAction(displayName, actionEventRaiser);
            actionGroup.AddAction(action);
            return action;
        }

        /// <summary>
        /// Add a (context) menu tree node and a toolbar icon to the treeview.
        /// </summary>
        /// <param name="displayName">The name of the menu/toolbar icon.</param>
        /// <param name="description">The description of the menu/toolbar icon.</param>
        /// <param name="actionEventRaiser">The action which is invoked while you click the icon/menu.</param>
        /// <param name="icon">The icon in the toolbar.</param>
        /// <returns>IClientAction</returns>
        protected IClientAction AddTreeViewNodeAndToolbarAction(string displayName, string description, Action actionEventRaiser, ToolbarIcon icon)
        {
            IClientAction treeViewAction = ViewEnvironment.AddTreeViewNodeAction(displayName, description, actionEventRaiser);
            // Unlike the selection-based actions, this toolbar button is not created disabled, so
            // it is usable with no list selection.
            IClientAction toolbarAction = new ButtonAction(((IContainerWithToolbarControl)this.dataListControl).AddToolbarButton(displayName, icon, actionEventRaiser));
            return new CompositeAction(
                new List<IClientAction>
                    {
                        treeViewAction,
                        toolbarAction
                    });
        }

        /// <summary>
        /// Add a (context) menu tree node to the treeview.
        /// </summary>
        /// <param name="displayName">The name of the menu.</param>
        /// <param name="description">The description of the menu.</param>
        /// <param name="actionEventRaiser">The action which is invoked while you click the menu.</param>
        /// <param name="icon">The icon in the toolbar.</param>
        /// <returns>IClientAction</returns>
        protected IClientAction AddTreeViewNodeAction(string displayName, string description, Action actionEventRaiser, ToolbarIcon icon)
        {
            return ViewEnvironment.AddTreeViewNodeAction(displayName, description, actionEventRaiser);
        }

        /// <summary>
        /// Add a toolbar icon to the toolbar.
        /// </summary>
        /// <param name="displayName">The name of the action item.</param>
        /// <param name="actionEventRaiser">The action which is invoked while you click the icon.</param>
        /// <param name="icon">The icon in the toolbar.</param>
        /// <returns>IClientAction</returns>
        protected IClientAction AddToolbarAction(string displayName, Action actionEventRaiser, ToolbarIcon icon)
        {
            return new ButtonAction(((IContainerWithToolbarControl)this.dataListControl).AddToolbarButton(
            displayName,
            icon,
            actionEventRaiser));
        }
        #endregion

        #region Menu and Toolbar structure functions

        /// <summary>
        /// Adds the selection action separator.
        /// </summary>
        protected void AddSelectionActionSeparator()
        {
            this.ContextMenu.AddSeparator();
        }

        /// <summary>
        /// Adds the tree view action separator.
        /// </summary>
        protected void AddTreeViewActionSeparator()
        {
            this.ViewEnvironment.AddSeparator();
        }

        /// <summary>
        /// Adds the action separator before the given index in treeview.
        /// </summary>
        /// <param name="index">The index.</param>
        protected void AddTreeViewActionSeparator(int index)
        {
            this.ViewEnvironment.AddSeparator(index);
        }

        /// <summary>
        /// Adds the action separator before the given index in context menu.
        /// </summary>
        /// <param name="index">The index.</param>
        protected void AddSelectionActionSeparator(int index)
        {
            this.ContextMenu.AddSeparator(index);
        }

        #endregion

        /// <summary>Removes the node from tree.</summary>
        /// <remarks>2016. 09. 14.</remarks>
        public void RemoveNodeFromTree()
        {
            // Removes this view's node from the tree through the environment. The list itself is
            // not closed here.
            this.ViewEnvironment.RemoveView();
        }

        #region standard message dialogs

        /// <summary>
        /// Shows the confirm remove message.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="count">The count.</param>
        /// <param name="msg">The MSG.</param>
        /// <returns>Rhe confirm remove message.</returns>
        protected bool ShowConfirmRemoveMessage(string name, int count, string msg = null)
        {
            return this.ShowConfirmActionMessage(ManagementStrings.Remove(), name, count, msg);
        }

        /// <summary>
        /// Shows the confirm delete message.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="count">The count.</param>
        /// <param name="msg">The MSG.</param>
        /// <returns>The confirm delete message.</returns>
        protected bool ShowConfirmDeleteMessage(string name, int count, string msg = null)
        {
            return this.ShowConfirmActionMessage(ManagementStrings.Delete(), name, count, msg);
        }

        /// <summary>
        /// Shows the confirm action message.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="name">The name.</param>
        /// <param name="count">The count.</param>
        /// <param name="msg">The message.</param>
        /// <returns>The confirm action message.</returns>
        protected bool ShowConfirmActionMessage(object action, string name, int count, string msg = null)
        {
            // The plural type name is used only when more than one item is involved. A count of 0
            // or 1 gets the singular form.
            string type = this.GetTypeName(count > 1);
            string caption = action + " " + type;
            StringBuilder sb = new StringBuilder();
            // Only a single item is named in the text. For more than one, the count is shown
            // instead, for example action, then 3, then the plural type.
            if (count == 1)
            {
                // The action text is lowercased for the sentence body, while the caption keeps the
                // action as given.
                sb.AppendFormat("{0}{1} {2}: {3}.{4}", ManagementStrings.YouAreAboutTo(), action.ToString().ToLower(), type, name, Environment.NewLine);
            }
            else
            {
                // This branch also handles a count of 0, which prints "0" with the singular type
                // name.
                sb.AppendFormat("{0}{1} {2} {3}.{4}", ManagementStrings.YouAreAboutTo(), action.ToString().ToLower(), count, type, Environment.NewLine);
            }

            // A null message is skipped. An empty string still appends two line breaks before the
            // closing question.
            if (msg != null)
            {
                sb.AppendFormat("{0}{1}{2}", msg, Environment.NewLine, Environment.NewLine);
            }

            sb.Append(ManagementStrings.DoYouWishToContinue());
            // Returns the user's answer from the snap-in dialog. True means the action should go
            // ahead.
            return this.SnapIn.ShowConfirmActionMessage(sb.ToString(), caption);
        }

        /// <summary>
        /// Shows the action error message.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="failed">The failed.</param>
        protected void ShowActionErrorMessage(object action, int failed)
        {
            // No detail text is passed, so this overload shows only the generic failure sentence.
            this.ShowActionErrorMessage(action, failed, null);
        }

        /// <summary>
        /// Shows the action error message.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="failed">The failed.</param>
        /// <param name="errorMessage">The error message.</param>
        private void ShowActionErrorMessage(object action, int failed, string errorMessage)
        {
            // The plural type name is chosen only when more than one item failed.
            string type = this.GetTypeName(failed > 1);
            string caption = action + " " + type;
            var sb = new StringBuilder();
            sb.Append(ManagementStrings.FailedTo());
            sb.Append(action.ToString().ToLower());

            // The failure count appears only when more than one item failed. A single failure
            // reads as action plus type with no number.
            if (failed > 1)
            {
                sb.Append(" " + failed);
            }

            sb.Append(" " + type);

            // The extra detail line is added only for a non-empty message, so null and "" give the
            // same text.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                sb.Append(Environment.NewLine + errorMessage);
            }

            this.SnapIn.ShowErrorDialog(sb.ToString(), caption);
        }

        #endregion

        #region ManagementView abstract overrides

        /// <summary>Goes to view by node type.</summary>
        /// <remarks>2016. 09. 14.</remarks>
        /// <param name="nodeType">Type of the node.</param>
        public override void GoToView(Ralsalia.Management.Common.NodeType nodeType)
        {
            // Navigation is delegated to the tree environment, which selects the node of the given
            // type.
            this.ViewEnvironment.GoToNode(nodeType);
        }

        /// <summary>
        /// Show an confirm message box when you would like to switch to Task List view.
        /// </summary>
        /// <param name="action">Title of the confirmation message.</param>
        /// <returns>Answer whether you would like to switch to Task List.</returns>
        public override bool ShowCreateTaskMessage(string action)
        {
            string msg = ManagementStrings.WouldYouLikeToSwitchToTheTaskListView(action);
            return this.SnapIn.ShowConfirmActionMessage(msg, action);
        }
        #endregion

        /// <summary>Refresh menu.</summary>
        /// <remarks>2016. 09. 14.</remarks>
        public override void RefreshMenu()
        {
            // if the menu is not open
            if (!ContextMenu.IsOpen)
            {
                OnSelectionChanged();
            }
        }
        #region Create SimpleFieldWindow

        /// <summary>Creates simple field window.</summary>
        /// <remarks>2016. 09. 14.</remarks>
        /// <param name="title">The title.</param>
        /// <param name="description">The description.</param>
        /// <param name="label">The label.</param>
        /// <returns>The new simple field window.</returns>
        public ISimpleFieldWindow CreateSimpleFieldWindow(string title, string description, string label)
        {
            // A maximum of 100 is passed to the factory, and no initial text is given.
            return ClientEnvironment.FormFactory.CreateSimpleFieldWindow(title, description, label, null, 100);
        }

        /// <summary>Creates simple field window.</summary>
        /// <remarks>2016. 09. 14.</remarks>
        /// <param name="title">The title.</param>
        /// <param name="description">The description.</param>
        /// <param name="label">The label.</param>
        /// <param name="oldText">The old text.</param>
        /// <returns>The new simple field window.</returns>
        public ISimpleFieldWindow CreateSimpleFieldWindow(string title, string description, string label, string oldText)
        {
            // Same limit of 100 as the overload above, but the field is prefilled with oldText.
            return ClientEnvironment.FormFactory.CreateSimpleFieldWindow(title, description, label, oldText, 100);
        }

        /// <summary>Creates simple field with check box window.</summary>
        /// <remarks>2016. 09. 14.</remarks>
        /// <param name="title">The title.</param>
        /// <param name="description">The description.</param>
        /// <param name="label">The label.</param>
        /// <param name="oldText">The old text.</param>
        /// <param name="max">The maximum.</param>
        /// <param name="checkBoxDesc">The check box desc.</param>
        /// <returns>An ISimpleFieldWithCheckBoxWindow.</returns>
        public ISimpleFieldWithCheckBoxWindow CreateSimpleFieldWithCheckBoxWindow(string title, string description, string label, string oldText, int max, string checkBoxDesc)
        {
            return ClientEnvironment.FormFactory.CreateSimpleFieldWithCheckBoxWindow(title, description, label, oldText, max, checkBoxDesc);
        }

        /// <summary>Creates simple field with check box window.</summary>
        /// <param name="title">The title.</param>
        /// <param name="description">The description.</param>
        /// <param name="label">The label.</param>
        /// <param name="oldText">The old text.</param>
        /// <param name="defaultText">The default text.</param>
        /// <param name="max">The maximum.</param>
        /// <param name="checkBoxDesc">The check box desc.</param>
        /// <returns>An ISimpleFieldWithCheckBoxWindow.</returns>
        public ISimpleFieldWithCheckBoxWindow CreateSimpleFieldWithCheckBoxWindow(string title, string description, string label, string oldText, string defaultText, int max, string checkBoxDesc)
        {
            return ClientEnvironment.FormFactory.CreateSimpleFieldWithCheckBoxWindow(title, description, label, oldText, defaultText, max, checkBoxDesc);
        }
        #endregion

        /// <summary>Gets the all action enabled in the given enumerable.</summary>
        /// <remarks>2016. 09. 14.</remarks>
        /// <param name="action">The action.</param>
        /// <param name="selected">The selected.</param>
        /// <param name="enabled">The enabled.</param>
        protected static void GetAllActionEnabled(IClientAction action, IEnumerable<T> selected, Func<T, bool> enabled)
        {
            // A null action is ignored, so callers can pass actions that were never created.
            if (action == null)
            {
                return;
            }

            // All returns true for an empty sequence, so the action is enabled when nothing is
            // selected. Callers needing a selection should check the count as well. A null
            // selection throws.
            action.Enabled = selected.All(enabled);
        }

        /// <summary>Gets the all action group enabled in the given enumerable.</summary>
        /// <remarks>2016. 09. 14.</remarks>
        /// <param name="actionGroup">Group the action belongs to.</param>
        /// <param name="selected">The selected.</param>
        /// <param name="enabled">The enabled.</param>
        protected static void GetAllActionEnabled(IClientActionGroup actionGroup, IEnumerable<T> selected, Func<T, bool> enabled)
        {
            if (actionGroup == null)
            {
                return;
            }

            ((IClientAction)actionGroup).Enabled = selected.All(enabled);
        }

        /// <summary>Gets single selection action enabled in the given enumerable.</summary>
        /// <remarks>2016. 09. 14.</remarks>
        /// <param name="action">The action.</param>
        /// <param name="selected">The selected.</param>
        protected static void GetSingleSelectionActionEnabled(IClientAction action, IEnumerable<T> selected)
        {
            // A null action is ignored here too.
            if (action == null)
            {
                return;
            }

            // Enabled only for exactly one selected item. Count walks the whole sequence if it is
            // not a collection.
            action.Enabled = selected.Count() == 1;
        }
    }
}
