/*
 * Adds web-access control to the CVD list. After base initialization it appends a web-access
 * column. When web-access actions are built, it creates an Allow and a Block action only for users
 * with the BlockWebAccess permission on the current server. On each selection change, base
 * handling runs first, and then the enabled state of both actions is recomputed from the selected
 * CVDs' BlockWebAccess flags.
 */
using System;
using System.Collections.Generic;

using Management.ClientCommon;

using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Controllers;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common;

using ManagementStrings = Ralsalia.Common.ManagementStrings;

using Action = System.Action;

namespace Ralsalia.Management.ClientLogic.Views
{
    [ViewRepresentation(typeof(ManagementCvdInfo))]
    public class RegularCVDListView : CVDListView
    {
        /// <summary>
        /// Both action fields stay null unless the permission check in AddWebAccessActions passed.
        /// </summary>
        private IClientAction allowWebAccessAction;
        private IClientAction blockWebAccessAction;

        public override global::Management.ClientCommon.Presenters.IPresenter OnInitialize()
        {
            global::Management.ClientCommon.Presenters.IPresenter presenter = base.OnInitialize();
            // The column is added after base.OnInitialize returns, so it follows whatever the base
            // put in defaultColumns.
            this.defaultColumns.Add(new WebAccessColumn(false));
            return presenter;
        }

        protected override void AddWebAccessActions()
        {
            // The group is created even when the permission check fails, so the base actions added
            // below can still use it.
            IClientActionGroup actionGroup = this.AddSelectionActionGroup(ManagementStrings.WebAccess());
            if (UserActionPermissions.ActionPermission(this.ViewEnvironment.ServerIP,UserActions.BlockWebAccess))
            {
                this.allowWebAccessAction = this.AddListViewItemContextMenuAction(actionGroup, ManagementStrings.AllowWebAccess(), delegate { this.OnWebAccessAction(true); });
                this.blockWebAccessAction = this.AddListViewItemContextMenuAction(actionGroup, ManagementStrings.BlockWebAccess(), delegate { this.OnWebAccessAction(false); });
            }
            base.AddWebAccessActions();
        }

        protected override void OnSelectionChanged()
        {
            base.OnSelectionChanged();

            IList<ManagementCvdInfo> cvds = this.GetSelectedDomainObjects();
            // Allow gets a predicate that is true for blocked CVDs. Block gets the negation, so
            // each action depends on the opposite flag state.
            GetAllActionEnabled(this.allowWebAccessAction, cvds, delegate(ManagementCvdInfo cvd) { return cvd.BlockWebAccess; });
            GetAllActionEnabled(this.blockWebAccessAction, cvds, delegate(ManagementCvdInfo cvd) { return !cvd.BlockWebAccess; });
        }
    }
}
