/*
 * Presenter for the groups attached to one role. It handles the view's add-group, remove-group and
 * remove-role requests, asks the user to confirm through the view, sends the change to the
 * management API through the inherited ASyncInvoke, and rebuilds the list once the call returns.
 * The role it acts on is whatever view.RoleId and view.RoleName hold when a request fires.
 * Handlers are attached in the constructor and detached in Close.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class RoleGroupsListPresenter : SimpleListPresenter<GroupInfo>
    {
        private readonly IManagementApi api;
        private readonly IGroupListView view;

        public RoleGroupsListPresenter(IGroupListView view, IManagementApi api, IPagingModel<GroupInfo> model, Timer timer)
            : base(view, model, timer)
        {
            this.api = api;
            this.view = view;

            view.AddGroupAction += AddGroup;
            view.RemoveGroupAction += RemoveGroup;
            view.RemoveRoleAction += RemoveRole;
        }

        public override void Close()
        {
            view.AddGroupAction -= AddGroup;
            view.RemoveGroupAction -= RemoveGroup;
            view.RemoveRoleAction -= RemoveRole;
            base.Close();
        }

        private void RemoveRole(IGroupListView obj)
        {
            bool decision = view.ShowConfirmDeleteRole(view.RoleName);
            if (decision)
            {
                // The list is rebuilt and the role's tree node removed only after the API call
                // returns, and only if the user confirmed.
                ASyncInvoke(() => api.RemoveRole(view.RoleId),
                    () =>
                    {
                        RebuildView();
                        view.RemoveNodeFromTree();
                    });
            }
        }

        private void RemoveGroup(IList<GroupInfo> groups)
        {
            // The flag is true only when the role is named exactly "Administrator" and every
            // listed domain object is selected, for example 3 of 3; 2 of 3 gives false.
            bool decision =
                view.ShowConfirmDeleteGroup(view.RoleName == "Administrator" &&
                                            view.DomainObjects.Count == view.GetSelectedDomainObjects().Count);
            if (!decision)
            {
                return;
            }

            bool res = false;
            IList<GroupId> ids = GetIds(groups);
            // The server's answer is kept in res, and the list is rebuilt only when it is true.
            ASyncInvoke(() => res = api.RemoveGroups(ids),
                (obj) =>
                {
                    if (res)
                    {
                        RebuildView();
                    }
                },
                (e) =>
                {
                    // Only this server fault type leads to the lock-out error dialog; any other
                    // exception is rethrown from the handler.
                    if (!(e is FaultException<ManagementServerFaultCode>))
                    {
                        throw e;
                    }

                    view.ViewEnvironment.Snapin.ShowErrorDialog(
                        ManagementStrings.RemovalOfTheSelectedGroupsWillLockYouOut(), ManagementStrings.RemoveError());
                });
        }

        private static IList<GroupId> GetIds(ICollection<GroupInfo> groups)
        {
            // The list is sized to the input count, ids keep the input order, and an empty
            // collection gives an empty list.
            IList<GroupId> ret = new List<GroupId>(groups.Count);
            foreach (GroupInfo group in groups)
            {
                ret.Add(group.GroupId);
            }

            return ret;
        }

        private void AddGroup()
        {
            IAddGroupWindow wnd = view.CreateAddGroupWizard();
            // The commit handler stays attached until an add succeeds, so after a rejected name
            // the user can commit again in the same window.
            wnd.OnCommit += OnAddGroupCommit;
            Snapin.ShowDialog(wnd);
        }

        private void OnAddGroupCommit(object sender)
        {
            IAddGroupWindow wnd = (IAddGroupWindow) sender;
            string name = wnd.GroupName;
            // The progress message is set and any earlier error is cleared before each attempt.
            wnd.Message = ManagementStrings.ConnectingToActiveDirectoryPleaseWait();
            wnd.ErrorMessage = string.Empty;
            ASyncInvoke(() => api.AddGroup(name, view.RoleId),
                        (obj) =>
                            {
                                wnd.OnCommit -= OnAddGroupCommit;
                                wnd.Close();
                                RebuildView();
                            },
                        (e) =>
                            {
                                if (!(e is FaultException<ManagementServerFaultCode>))
                                {
                                    throw e;
                                }

                                // On a server fault the window stays open, the progress text is
                                // cleared, and the error text is shown, or an empty one if
                                // GetErrString returns null.
                                string err = GetErrString(e);
                                wnd.Message = string.Empty;
                                wnd.ErrorMessage = err ?? string.Empty;
                            });
        }
    }
}
