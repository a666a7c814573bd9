/*
 * Abstract list view for CVD policies that turns user commands into events a presenter subscribes
 * to. Each event keeps its handlers in a private delegate field, and the protected On* methods
 * raise them after a null check. Most of them read the current selection. Selection changes turn
 * the optional upgrade action on or off. Opening a row or the show command goes to edit or to
 * show, depending on IsEditAllowed. The nested column types each turn one PolicyInfo property into
 * display text.
 */
namespace Ralsalia.Management.ClientLogic.Views
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Views;

    using Ralsalia.Common;
    using Ralsalia.Management.Common;

    public abstract class PolicyListViewBase : StandardListView<PolicyInfo>, IPolicyListView
    {
        /// <summary>
        /// Nothing in this class assigns it; OnSelectionChanged leaves it alone while it is null.
        /// </summary>
        protected IClientAction upgradeAction;
        private Action addPolicyHandler;
        private Action<PolicyInfo> showPolicyHandler;
        private Action<IList<PolicyInfo>> removeHandler;
        private Action<PolicyInfo> editInfoHandler;
        private Action<IList<PolicyInfo>, bool> upgradeHandler;

        /// <summary>
        /// The explicit accessors keep subscribers in the backing fields, so the On* methods can
        /// check for null before they invoke them.
        /// </summary>
        public event Action AddPolicyAction
        {
            add { addPolicyHandler += value; }
            remove { addPolicyHandler -= value; }
        }

        public event Action<PolicyInfo> ShowPolicyAction
        {
            add { this.showPolicyHandler += value; }
            remove { this.showPolicyHandler -= value; }
        }

        public event Action<IList<PolicyInfo>> RemoveAction
        {
            add { this.removeHandler += value; }
            remove { this.removeHandler -= value; }
        }

        public event Action<PolicyInfo> EditInfoAction
        {
            add { this.editInfoHandler += value; }
            remove { this.editInfoHandler -= value; }
        }

        public event Action<IList<PolicyInfo>, bool> UpgradeAction
        {
            add { this.upgradeHandler += value; }
            remove { this.upgradeHandler -= value; }
        }

        /// <summary>
        /// Needs at least one selected policy, because it reads item 0. For example, three selected
        /// policies pass the first one's name and the count 3.
        /// </summary>
        public bool ShowConfirmDeleteMessage(object action)
        {
            IList<PolicyInfo> domainObjects = GetSelectedDomainObjects();
            return ShowConfirmRemoveMessage(domainObjects[0].Name, domainObjects.Count, null);
        }

        protected abstract bool IsEditAllowed();
        /// <summary>
        /// Assumes SnapIn implements IManagementConsole; otherwise the cast throws
        /// InvalidCastException before any message appears.
        /// </summary>
        public bool ShowConfirmUpgradeMessage()
        {
            return ((IManagementConsole)SnapIn).ShowConfirmActionMessage(
                ManagementStrings.YouAreAboutToUpdateAllCvdsWhichUsePreviousVersionsOfThisPolicy(),
                ManagementStrings.UpdateCvdPolicy());
        }

        /// <summary>
        /// The base handling runs first, so the selection read here is current. Upgrade is enabled
        /// only for exactly one policy: two selected disables it, and so does none.
        /// </summary>
        protected override void OnSelectionChanged()
        {
            base.OnSelectionChanged();
            IList<PolicyInfo> domainObjects = GetSelectedDomainObjects();
            if (upgradeAction != null)
            {
                upgradeAction.Enabled = domainObjects.Count == 1;
            }
        }

        /// <summary>
        /// Chooses the singular or plural wording from isMultiple.
        /// </summary>
        protected override string GetTypeName(bool isMultiple)
        {
            return isMultiple ? "CVD policies" : "CVD policy";
        }

        /// <summary>
        /// Passes the whole current selection, which may hold several policies, to the remove
        /// subscribers.
        /// </summary>
        protected void OnRemoveAction()
        {
            if (removeHandler != null)
            {
                removeHandler(GetSelectedDomainObjects());
            }
        }

        private void OnEditInfoAction(PolicyInfo item)
        {
            if (editInfoHandler != null)
            {
                editInfoHandler(item);
            }
        }

        /// <summary>
        /// The flag passed with the selection tells subscribers whether the user may assign
        /// policies on the current server. It needs ViewEnvironment to be an
        /// IManagementViewEnvironment.
        /// </summary>
        protected void OnUpgradePolicytAction()
        {
            if (upgradeHandler != null)
            {
                upgradeHandler(GetSelectedDomainObjects(),
                    UserActionPermissions.ActionPermission(((IManagementViewEnvironment)ViewEnvironment).ServerIP, UserActions.AssignPolicy));
            }
        }

        protected void OnAddPolicyAction()
        {
            if (addPolicyHandler != null)
            {
                addPolicyHandler();
            }
        }

        /// <summary>
        /// When editing is allowed, only the edit subscribers run and the show subscribers are
        /// skipped. The reverse holds when editing is not allowed.
        /// </summary>
        private void OnShowPolicyAction(PolicyInfo item)
        {
            if (IsEditAllowed())
            {
                OnEditInfoAction(item);
            }
            else
            {
                if (showPolicyHandler != null)
                {
                    showPolicyHandler(item);
                }
            }
        }

        /// <summary>
        /// Acts only on the first selected policy and needs a non-empty selection.
        /// </summary>
        protected void OnShowPolicyAction()
        {
            PolicyInfo policyInformation = GetSelectedDomainObjects()[0];
            OnShowPolicyAction(policyInformation);
        }

        /// <summary>
        /// The row default action follows the same edit-or-show routing as the show command.
        /// </summary>
        protected override void RowDefaultAction(PolicyInfo item)
        {
            OnShowPolicyAction(item);
        }

        /// <summary>
        /// The ID column reads the ID from PolicyIdentifier, not from item.ID directly.
        /// </summary>
        [Serializable]
        public class IdColumn : IDColumnInfo<PolicyInfo>
        {
            public IdColumn()
                : base(ElementProperties.POLICY_ID)
            {
            }

            protected override string InnerCalculatePresentedString(PolicyInfo item)
            {
                return item.PolicyIdentifier.ID.ToString();
            }

            /// <summary>
            /// The clone copies only the display name, size and visibility. Any other column
            /// setting takes the constructor defaults, and each column below follows the same
            /// pattern.
            /// </summary>
            public override ColumnInfo Clone()
            {
                return new IdColumn()
                {
                    DisplayName = DisplayName, 
                    Size = this.Size, 
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class NameColumn : GenericColumnInfo<PolicyInfo>
        {
            public NameColumn()
                : base(ElementProperties.POLICY_NAME, 150)
            {
            }

            protected override string InnerCalculatePresentedString(PolicyInfo item)
            {
                // A missing name shows as an empty cell rather than failing.
                return item.Name ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new NameColumn()
                {
                    DisplayName = DisplayName, 
                    Size = this.Size, 
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class DateColumn : GenericColumnInfo<PolicyInfo>
        {
            public DateColumn()
                : base(ElementProperties.POLICY_DATE, 150)
            {
            }

            protected override string InnerCalculatePresentedString(PolicyInfo item)
            {
                // The creation time is shifted to the local time zone, then formatted with the
                // current culture's default pattern.
                var date = item.CreationDate;
                return date.ToLocalTime().ToString();
            }

            public override ColumnInfo Clone()
            {
                return new DateColumn()
                {
                    DisplayName = DisplayName, 
                    Size = this.Size, 
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class VersionColumn : GenericColumnInfo<PolicyInfo>
        {
            public VersionColumn()
                : base(ElementProperties.POLICY_VERSION)
            {
            }

            protected override string InnerCalculatePresentedString(PolicyInfo item)
            {
                // Shows the version held in PolicyIdentifier, next to the ID column's value from
                // the same identifier.
                return item.PolicyIdentifier.Version.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new VersionColumn()
                {
                    DisplayName = DisplayName, 
                    Size = this.Size, 
                    Visible = Visible
                };
            }
        }

        /// <summary>
        /// Supplies text through GetDescription instead of InnerCalculatePresentedString, leaving
        /// the final presentation to DescriptionColumnBase.
        /// </summary>
        [Serializable]
        public class DescriptionColumn : DescriptionColumnBase<PolicyInfo>
        {
            public DescriptionColumn()
                : base(ElementProperties.POLICY_DESCRIPTION, 300)
            {
            }

            protected override string GetDescription(PolicyInfo item)
            {
                // A null description becomes an empty string.
                return item.Description ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new DescriptionColumn()
                {
                    DisplayName = DisplayName, 
                    Size = this.Size, 
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class NumCVDsColumn : GenericColumnInfo<PolicyInfo>
        {
            public NumCVDsColumn()
                : base(ElementProperties.POLICY_CVD_NUMBER)
            {
            }

            protected override string InnerCalculatePresentedString(PolicyInfo item)
            {
                // Shows the policy's CVD count as a plain number.
                return item.NumOfCVDs.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new NumCVDsColumn()
                {
                    DisplayName = DisplayName, 
                    Size = this.Size, 
                    Visible = Visible
                };
            }
        }
    }
}
