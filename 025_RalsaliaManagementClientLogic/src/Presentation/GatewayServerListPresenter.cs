/*
 * Lists gateway servers and handles the remove and configure actions raised by the view. Removing
 * asks for confirmation, sends the selected IDs to the management API in the background, and
 * rebuilds the list when the call completes. Configuring opens a dialog whose commit handler
 * builds a node from the dialog's input, sends it to the API, and then closes the dialog and
 * refreshes the list. The presenter subscribes to the view's events in its constructor and
 * releases them in Close, so a closed presenter no longer reacts to view actions.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.Actions;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;
using Timer = System.Windows.Forms.Timer;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class GatewayServerListPresenter : SimpleListPresenter<GatewayServerNode>
    {
        readonly IGatewayServerListView view;
        readonly IManagementApi api;

        public GatewayServerListPresenter(IGatewayServerListView view, IManagementApi api, IPagingModel<GatewayServerNode> pagingModel, Timer timer) :
            base(view, pagingModel, timer)
        {
            this.view = view;
            this.api = api;
            // These handlers stay attached for the presenter's lifetime and are detached only in
            // Close.
            view.ConfigureAction += ConfigureAction;
            view.RemoveAction += RemoveAction;
        }

        public override void Close()
        {
            view.ConfigureAction -= ConfigureAction;
            view.RemoveAction -= RemoveAction;
            base.Close();
        }

        /// <summary>
        /// Nothing is sent if the user declines the prompt. If the call succeeds, RebuildView
        /// refreshes the list. If it fails, the error is logged and shown, and the list is left
        /// unchanged.
        /// </summary>
        void RemoveAction(IList<GatewayServerNode> serverNodes)
        {
            bool ack = view.ShowConfirmActionMessage(ManagementStrings.Remove());

            if (!ack)
            {
                return;
            }

            var ids = GetIds(serverNodes);

            ASyncInvoke(() => api.RemoveGatewayServers(ids),
                RebuildView,
                (Exception e) =>
                {
                    logger.Warn("Unable to remove GW: " + e.Message, e);
                    view.ShowErrorMessage(ManagementStrings.RemoveFailed(), e.Message);
                }
            );
        }

        void ConfigureAction(GatewayServerNode node)
        {
            // A new window and a new commit subscription are created on each call. The handler
            // detaches itself only after a successful save, so after a failed save the same window
            // can still commit again.
            IConfigureGatewayServerWindow configureWindow = view.CreateConfigureGatewayServerWindow(node);
            configureWindow.OnCommit += OnConfigureGatewayServerCommit;
            Snapin.ShowDialog(configureWindow);
        }

        void OnConfigureGatewayServerCommit(object sender)
        {
            IConfigureGatewayServerWindow configureWindow = (IConfigureGatewayServerWindow)sender;
            var currentGatewayServerNode = configureWindow.OriginalGatewayServerNode;

            // Server, ConfigPort and Passcode are copied from the original node into a fresh node,
            // and the window's UpdateNode fills in the remaining values from its UI. The original
            // node itself is not used for this step.
            var newGWFromUI = new GatewayServerNode()
            {
                Server = currentGatewayServerNode.Server,
                ConfigPort = currentGatewayServerNode.ConfigPort,
                Passcode = currentGatewayServerNode.Passcode
            };
            var updatedGatewayServerNode = configureWindow.UpdateNode(newGWFromUI);

            // A null result is treated as invalid input. The error is shown and the dialog stays
            // open without any API call.
            if (updatedGatewayServerNode == null)
            {
                view.ShowErrorMessage(ManagementStrings.GeneralConfiguration(),
                    "Fail to configure Gateway, verify your configurations");
                return;
            }

            // Here the API call is the second delegate and the first is empty, whereas
            // RemoveAction puts its API call first.
            Action doNothing = () => { };
            Action doAsync = () =>
            {
                string errorMsg;
                bool success = api.ConfigureGatewayServer(updatedGatewayServerNode, out errorMsg);
                if (!success)
                {
                    view.ShowErrorMessage(ManagementStrings.GeneralConfiguration(), errorMsg);
                    // The OK button is re-enabled so the user can correct the settings and commit
                    // again.
                    configureWindow.RenableOKBtn();
                }
                else
                {
                    // The handler is detached before the window closes, so later commits from this
                    // window are not handled.
                    configureWindow.OnCommit -= OnConfigureGatewayServerCommit;
                    configureWindow.UpdateNode(configureWindow.OriginalGatewayServerNode);
                    // Force continuous query http call
                    api.UpdateGatewayStatus(configureWindow.OriginalGatewayServerNode);
                    configureWindow.Close();
                    RebuildView();
                }
            };

            ASyncInvoke(doNothing, doAsync,
                e =>
                {
                    logger.Warn("Failed to add GW: " + e.Message);
                    view.ShowErrorMessage(ManagementStrings.GeneralConfiguration(), e.Message);
                    configureWindow.RenableOKBtn();
                },
                doNothing);
        }

        /// <summary>
        /// Supplies the gateway node's integer ID as its identifier.
        /// </summary>
        protected override int GetId(GatewayServerNode node)
        {
            return node.ID;
        }
    }
}
