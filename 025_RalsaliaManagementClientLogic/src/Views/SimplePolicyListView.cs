namespace Ralsalia.Management.ClientLogic.Views
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Common;
    using Ralsalia.Common.Filter;
    using global::Management.ClientCommon.Domain;
    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Presenters;
    using Ralsalia.Management.ClientLogic.Presentation;
    using Ralsalia.Management.Common;
    using System.Windows.Forms;

    /// <summary>
    /// A general purpose list view to display policies
    /// </summary>
    public class SimplePolicyListView : SimpleListView<PolicyInfo>, ISimplePolicyListView
    {
        /// <summary>
        /// The field is built once per view and handed out as is. Any change to the list also
        /// changes the defaults later reads return.
        /// </summary>
        private readonly IList<ColumnInfo> defaultColumns = new List<ColumnInfo>()
        {
            new PolicyListViewBase.IdColumn() { Size = 50 },
            new PolicyListViewBase.NameColumn() { Size = 150 },
            new PolicyListViewBase.VersionColumn() { Size = 50 },
            new PolicyListViewBase.DescriptionColumn() { Size = 300 },
            new PolicyListViewBase.NumCVDsColumn() { Size = 50 },
        };

        private Action<PolicyInfo> showPolicyAction;

        private PolicyInfoIdentityComparer policyInfoIdentityComparer;
        
        /// <summary>
        /// Invoked when policy row is invoked in the listview.
        /// </summary>
        public event Action<PolicyInfo> ShowPolicyAction
        {
            add { this.showPolicyAction += value; }
            
            // Delegate.Remove removes the last matching entry from the invocation list. Removing a
            // handler that was never added leaves the list unchanged.
            remove { this.showPolicyAction = (Action<PolicyInfo>)Delegate.Remove(this.showPolicyAction, value); } 
        }

        /// <summary>
        /// Gets the default columns to displaly
        /// </summary>
        protected override IList<ColumnInfo> DefaultColumns
        {
            get
            {
                return this.defaultColumns;
            }
        }

        /// <summary>
        /// Called when [item activated].
        /// </summary>
        /// <param name="item">The item.</param>
        protected override void RowDefaultAction(PolicyInfo item)
        {
            if (showPolicyAction != null)
            {
                showPolicyAction(item);
            }
        }

        /// <summary>
        /// Selects the default policies.
        /// This function will choose the first default policy, or default back to the regular policy.
        /// Note that this method will be called asynchronously (using dispatcher invoke) by the presenter.
        /// </summary>
        public override void AfterRebuildView()
        {
            base.AfterRebuildView();
           
            // Only the rows of the current page are examined, so a default policy on another page
            // is not preselected.
            var policies = this.dataListControl.GetDomainObjects<PolicyInfo>().ToList<PolicyInfo>();

            // Auto-select the regular policy if it's the only policy
            if (policies.Count == 1)
            {
                // A single policy is selected even when it is not the default.
                this.dataListControl.SetSelected<PolicyInfo>(policies[0], this.policyInfoIdentityComparer);
            }

            // Pre-select the default policy(ies) if there are any
            var policy = policies.Where(p => p.IsDefaultPolicy).ElementAtOrDefault(0);
            if (policy != null)
            {
                this.dataListControl.SetSelected<PolicyInfo>(policy, this.policyInfoIdentityComparer);
            }
        }

        /// <summary>
        /// The logical component must call this method to allow initializing the logic.
        /// </summary>
        public override IPresenter OnInitialize()
        {
            this.DefaultSortBy = new PolicyListViewBase.IdColumn().SortProperty;

            base.OnInitialize();
            // The comparer must exist before the model uses it, and AfterRebuildView also depends
            // on it, so it must not run before OnInitialize.
            this.policyInfoIdentityComparer = new PolicyInfoIdentityComparer();

            var model = new PagingModel<PolicyInfo, int>(
                SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreatePoliciesQuery(), 
                this.PageProperties, 
                this.policyInfoIdentityComparer, 
                new PolicyInfoContentComparer(this), 
                new PolicyInfoIdentityExtractor(),
                new ReflectionObjectCopier<PolicyInfo>());

            return new SimpleListPresenter<PolicyInfo>(this, model, new Timer());
        }
    }
}
