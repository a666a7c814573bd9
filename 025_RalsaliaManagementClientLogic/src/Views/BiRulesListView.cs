/*
 * Shows BI rule records in a paged, sortable list and turns the user's toolbar, tree and
 * context-menu commands into events for a presenter. OnInitialize builds a paging model over the
 * server's BI rules details query, adds only the commands the user's permissions allow, and
 * returns a BiRulesListPresenter bound to this view. OnSelectionChanged then enables or disables
 * those commands from the current selection, and each handler reads the selection and raises the
 * matching event. The nested column, comparer and extractor types tell the model how to render,
 * match and identify rows, all by their BiRulesId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;
using Ralsalia.Management.Common.DisplayEnum;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class BiRulesListView : StandardListView<BIRulesDetailsInfo>, IBiRulesListView
    {
        #region fields

        /// <summary>
        /// Each Size set here is assigned after that column's constructor runs, so it replaces any
        /// size the constructor gave. For example, NameColumn passes 150 to its base but is listed
        /// at 80.
        /// </summary>
        private readonly IList<ColumnInfo> defaultColumns = new List<ColumnInfo>
                                                            {
                                                                new IdColumn {Size = 30},
                                                                new NameColumn {Size = 80},
                                                                new DescriptionColumn {Size = 150},
                                                                new StatusColumn(new BiRulesStatusStringEnum()) {Size = 50},
                                                                new CreationDate(true) {Size = 140}
                                                            };

        /// <summary>
        /// The action fields stay null when the user lacks the permission that creates them in
        /// OnInitialize, which is why every use checks for null first.
        /// </summary>
        private IClientAction setDefaultAction;

        private IClientAction deleteAction;

        private IClientAction cloneAction;

        private IClientAction testAction;

        /// <summary>
        /// Unlike the other actions, showAction is always created, so once OnInitialize has run it
        /// is never null.
        /// </summary>
        private IClientAction showAction;

        #endregion

        #region events

        /// <summary>
        /// Each event is raised by its handler below only when something is attached. RemoveAction
        /// and TestAction carry the whole selection; the others carry a single rule.
        /// </summary>
        public event Action AddAction;

        public event Action<IList<BIRulesDetailsInfo>> RemoveAction;

        public event Action<BIRulesDetailsInfo> CloneAction;

        public event Action<IList<BIRulesDetailsInfo>> TestAction;

        public event Action<BIRulesDetailsInfo> SetDefaultAction;

        public event Action<BIRulesDetailsInfo> ShowAction;

        /// <summary>
        /// EditInfoAction is raised in place of ShowAction when the user holds the AddBiRules
        /// permission.
        /// </summary>
        public event Action<BIRulesDetailsInfo> EditInfoAction;

        public IBiRulesWindow CreateEditBiRulesWindow(BIRulesDetailsInfo biRulesDetails, BiRules biRules,
            BiRules factoryBiRules, BiRulesWindowMode mode)
        {
            // Window creation is delegated to the environment's form factory, passing every
            // argument through unchanged.
            return ClientEnvironment.FormFactory.CreateBiRulesWindow(biRulesDetails, biRules, factoryBiRules, mode);
        }

        #endregion

        #region StandardListView<BIRulesDetailsInfo> Members

        protected override IList<ColumnInfo> DefaultColumns
        {
            get { return this.defaultColumns; }
        }

        public override IPresenter OnInitialize()
        {
            // Assigned before base.OnInitialize, so the default sort by id is already in place
            // when that call runs.
            this.DefaultSortBy = new IdColumn().SortProperty;
            base.OnInitialize();

            // The model pages over the server's BI rules query and uses the nested comparers and
            // extractor to match rows by BiRulesId. A reflection copier copies element contents.
            var model =
                new PagingModel<BIRulesDetailsInfo, BIRulesId>(
                    SnapIn.ManagementApi(this.ViewEnvironment.ServerIP).CreateBIRulesDetailsQuery(), PageProperties,
                    new BiRulesDetailsIdentityComparer(), new BiRulesDetailsContentComparer(this),
                    new BiRulesDetailsIdentityExtractor(), new ReflectionObjectCopier<BIRulesDetailsInfo>());

            // Add appears in both the tree view and the toolbar, and only for users allowed to add
            // BI rules.
            if (UserActionPermissions.ActionPermission(this.ViewEnvironment.ServerIP,
                UserActions.AddBiRules))
            {
                this.AddTreeViewNodeAndToolbarAction(ManagementStrings.AddARulesDraft() + "...",
                    ManagementStrings.AddARulesDraft(), this.OnAddAction, ToolbarIcon.Add);
            }

            // One permission gates both Set as default and Test, so a user gets either both
            // actions or neither.
            if (UserActionPermissions.ActionPermission(this.ViewEnvironment.ServerIP,
                UserActions.SetDefualtBiRules))
            {
                this.setDefaultAction = this.AddListViewItemContextMenuAction(ManagementStrings.SetAsDefault(),
                    this.OnSetDefaultAction);
                this.testAction = this.AddListViewItemContextMenuAction(ManagementStrings.TestRulesDraft() + "...",
                    this.OnTestAction);
            }

            if (UserActionPermissions.ActionPermission(this.ViewEnvironment.ServerIP,
                UserActions.RemoveBiRules))
            {
                this.deleteAction = this.AddListViewItemContextMenuAndToolbarAction(ManagementStrings.Delete(),
                    this.OnDeleteAction, ToolbarIcon.Delete);
            }

            // Cloning is gated by the same AddBiRules permission that gates adding.
            if (UserActionPermissions.ActionPermission(this.ViewEnvironment.ServerIP,
                UserActions.AddBiRules))
            {
                this.cloneAction = this.AddListViewItemContextMenuAction(ManagementStrings.Clone() + "...",
                    this.OnCloneAction);
            }

            this.AddTreeViewActionSeparator();
            // Properties is added regardless of permissions. Whether it opens for editing or for
            // viewing is decided later, in OnShowAction.
            this.showAction = this.AddListViewItemContextMenuAndToolbarAction(ManagementStrings.Properties(),
                this.OnShowAction, ToolbarIcon.Props);

            // The presenter gets this view, the server API, the model and a new Timer.
            return new BiRulesListPresenter(this, SnapIn.ManagementApi(this.ViewEnvironment.ServerIP), model,
                new Timer());
        }

        protected override void OnSelectionChanged()
        {
            base.OnSelectionChanged();
            IList<BIRulesDetailsInfo> data = this.GetSelectedDomainObjects();
            if (this.setDefaultAction != null)
            {
                // Example: a single selected rule with status Default leaves Set as default
                // disabled; a single non-default rule enables it.
                this.setDefaultAction.Enabled = (data.Count == 1) &&
                                                !(data[0].Status == BiRulesStatus.Default);
            }
            if (this.showAction != null)
            {
                this.showAction.Enabled = (data.Count == 1);
            }
            if (this.deleteAction != null)
            {
                this.deleteAction.Enabled = (data.Count > 0);
            }
            if (this.cloneAction != null)
            {
                this.cloneAction.Enabled = (data.Count == 1);
            }
            if (this.testAction != null)
            {
                this.testAction.Enabled = (data.Count == 1);
            }
            // Runs after the count checks and can only turn actions off. Example: selecting two
            // rules, one of them Default, first enables Delete (count is above zero) and then
            // disables it here. Test is already off because the count is not 1.
            foreach (BIRulesDetailsInfo item in data)
            {
                if (item.Status == BiRulesStatus.Default)
                {
                    if (this.deleteAction != null)
                    {
                        this.deleteAction.Enabled = false;
                    }
                    if (this.testAction != null)
                    {
                        this.testAction.Enabled = false;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Activating a row's default action opens the same edit-or-view flow as Properties, for
        /// that row.
        /// </summary>
        protected override void RowDefaultAction(BIRulesDetailsInfo item)
        {
            this.OnShowAction(item);
        }

        #endregion

        #region actions

        private void OnShowAction()
        {
            // Reads the first selected rule. OnSelectionChanged enables Properties only when
            // exactly one rule is selected.
            this.OnShowAction(this.GetSelectedDomainObjects()[0]);
        }

        private void OnShowAction(BIRulesDetailsInfo item)
        {
            // Users with AddBiRules get the editable flow through EditInfoAction; all others get
            // the view-only ShowAction.
            if (UserActionPermissions.ActionPermission(this.ViewEnvironment.ServerIP,
                UserActions.AddBiRules))
            {
                if (this.EditInfoAction != null)
                {
                    this.EditInfoAction(item);
                }
            }
            else if (this.ShowAction != null)
            {
                this.ShowAction(item);
            }
        }

        private void OnSetDefaultAction()
        {
            if (this.SetDefaultAction != null)
            {
                // Set as default is enabled only for a single non-default selection, so index 0 is
                // the rule to promote.
                this.SetDefaultAction(this.GetSelectedDomainObjects()[0]);
            }
        }

        private void OnAddAction()
        {
            if (this.AddAction != null)
            {
                this.AddAction();
            }
        }

        private void OnDeleteAction()
        {
            if (this.RemoveAction != null)
            {
                // The full selection is passed, so the receiver may remove several rules at once.
                this.RemoveAction(this.GetSelectedDomainObjects());
            }
        }

        private void OnCloneAction()
        {
            if (this.CloneAction != null)
            {
                this.CloneAction(this.GetSelectedDomainObjects()[0]);
            }
        }

        private void OnTestAction()
        {
            if (this.TestAction != null)
            {
                this.TestAction(this.GetSelectedDomainObjects());
            }
        }

        public bool ShowConfirmDeleteMessage()
        {
            IList<BIRulesDetailsInfo> data = this.GetSelectedDomainObjects();
            // Expects at least one selected rule; Delete is enabled only when the count is above
            // zero. The first rule's name and the total count go into the confirmation text.
            return this.ShowConfirmRemoveMessage(data[0].Name, data.Count, null);
        }

        #endregion

        protected override string GetTypeName(bool isMultiple)
        {
            if (!isMultiple)
            {
                return ManagementStrings.LayerRules();
            }
            else
            {
                return ManagementStrings.LayerRules();
            }
        }

        #region Nested Types

        #region column infos

        /// <summary>
        /// Each column's Clone copies DisplayName, Size and Visible into a fresh instance of the
        /// same column type.
        /// </summary>
        [Serializable]
        public class IdColumn : IDColumnInfo<BIRulesDetailsInfo>
        {
            public IdColumn()
                : base(ElementProperties.BI_RULES_ID)
            {
            }

            protected override string InnerCalculatePresentedString(BIRulesDetailsInfo item)
            {
                return item.BiRulesId.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new IdColumn {DisplayName = this.DisplayName, Size = this.Size, Visible = this.Visible};
            }
        }

        [Serializable]
        public class NameColumn : GenericColumnInfo<BIRulesDetailsInfo>
        {
            public NameColumn()
                : base(ElementProperties.BI_RULES_NAME, 150)
            {
            }

            protected override string InnerCalculatePresentedString(BIRulesDetailsInfo item)
            {
                // A null name is shown as an empty cell rather than failing.
                return item.Name ?? String.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new NameColumn {DisplayName = this.DisplayName, Size = this.Size, Visible = this.Visible};
            }
        }

        [Serializable]
        public class DescriptionColumn : DescriptionColumnBase<BIRulesDetailsInfo>
        {
            public DescriptionColumn()
                : base(ElementProperties.BI_RULES_DESCRIPTION, 300)
            {
            }

            protected override string GetDescription(BIRulesDetailsInfo item)
            {
                return item.Description ?? String.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new DescriptionColumn {DisplayName = this.DisplayName, Size = this.Size, Visible = this.Visible};
            }
        }

        [Serializable]
        public class CreationDate : GenericColumnInfo<BIRulesDetailsInfo>
        {
            public CreationDate(bool visible)
                : base(ElementProperties.BI_RULES_DATE, 120, visible)
            {
            }

            #region GenericColumnInfo Members

            protected override string InnerCalculatePresentedString(BIRulesDetailsInfo item)
            {
                // The stored creation time is converted to local time and formatted with the
                // default DateTime.ToString format.
                return item.CreationDate.ToLocalTime().ToString();
            }

            public override ColumnInfo Clone()
            {
                return new CreationDate(this.Visible) {DisplayName = this.DisplayName, Size = this.Size};
            }

            #endregion
        }

        [Serializable]
        public class StatusColumn : GenericColumnInfo<BIRulesDetailsInfo>
        {
            #region fields

            private readonly IDisplayEnum<int> display;

            #endregion

            #region ctor

            public StatusColumn(IDisplayEnum<int> display)
                : base(ElementProperties.BI_RULES_STATUS, 120, true)
            {
                this.display = display;
            }

            #endregion

            #region GenericColumnInfo Members

            protected override string InnerCalculatePresentedString(BIRulesDetailsInfo item)
            {
                // The status is cast to int and handed to the display enum, which supplies the
                // shown text.
                return this.display.ToString((int) item.Status);
            }

            public override ColumnInfo Clone()
            {
                // The clone shares the same display enum instance as the original column rather
                // than creating a new one.
                return new StatusColumn(this.display) {DisplayName = this.DisplayName, Size = this.Size, Visible = this.Visible};
            }

            #endregion
        }

        #endregion

        #region comparers

        public class BiRulesDetailsIdentityComparer : IIdentityComparer<BIRulesDetailsInfo>
        {
            #region IIdentityComparer<BIRulesDetailsInfo> Members

            /// <summary>
            /// Two null rules count as equal and one null as unequal; otherwise rows match only by
            /// BiRulesId, whatever their other fields hold.
            /// </summary>
            public bool Equals(BIRulesDetailsInfo x, BIRulesDetailsInfo y)
            {
                if (ReferenceEquals(x, null) && ReferenceEquals(y, null))
                {
                    return true;
                }
                if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
                {
                    return false;
                }

                return x.BiRulesId.Equals(y.BiRulesId);
            }

            public long GetHashCode(BIRulesDetailsInfo obj)
            {
                // The hash is the id's numeric Id, so rules that are equal here always share a
                // hash.
                return obj.BiRulesId.Id;
            }

            #endregion
        }

        public class BiRulesDetailsContentComparer : DefaultContentComparer<BIRulesDetailsInfo>
        {
            public BiRulesDetailsContentComparer(IListView<BIRulesDetailsInfo> view)
                : base(view)
            {
            }

            #region DefaultContentComparer<BiRulesDetails> Members

            public override int GetHashCode(BIRulesDetailsInfo obj)
            {
                // Content hashing also uses only the id, so rows with the same id share a hash
                // even when their contents differ.
                return obj.BiRulesId.GetHashCode();
            }

            #endregion
        }

        public class BiRulesDetailsIdentityExtractor : IIdentityExtractor<BIRulesDetailsInfo, BIRulesId>
        {
            #region IIdentityExtractor<BiRulesDetails,BIRulesId> Members

            /// <summary>
            /// Gives the paging model the BiRulesId key that it uses to track each row.
            /// </summary>
            public BIRulesId ExtractIdentity(BIRulesDetailsInfo element)
            {
                return element.BiRulesId;
            }

            #endregion
        }

        #endregion

        #endregion
    }
}
