namespace Ralsalia.Management.ClientLogic.Presentation
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;

    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Windows;

    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.ClientLogic.Views;
    using Ralsalia.Management.Common;

    /// <summary>
    /// The server list presenter.
    /// </summary>
    public class ServerListPresenter : SimpleListPresenter<ServerNode>
    {
        /// <summary>
        /// Using the view.
        /// </summary>
        private readonly IServerListView view;

        /// <summary>
        /// Using the management api.
        /// </summary>
        private readonly IManagementApi api;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerListPresenter"/> class.
        /// </summary>
        /// <param name="view">The server list view.</param>
        /// <param name="api">The management api.</param>
        /// <param name="pagingModel">The pagination model containing the list to be rendered.</param>
        /// <param name="timer">The timer.</param>
        public ServerListPresenter(IServerListView view, IManagementApi api, IPagingModel<ServerNode> pagingModel, Timer timer)
            : base(view, pagingModel, timer)
        {
            this.view = view;
            this.api = api;

            view.ConfigureAction += this.ConfigureAction;
            view.StartStopAction += this.StartStopAction;
            view.RemoveAction += this.RemoveAction;
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public override void Close()
        {
            view.ConfigureAction -= this.ConfigureAction;
            view.StartStopAction -= this.StartStopAction;
            view.RemoveAction -= this.RemoveAction;

            base.Close();
        }

        /// <summary>
        /// Removes the specified server nodes.
        /// </summary>
        /// <param name="serverNodes">The server nodes.</param>
        private void RemoveAction(IList<ServerNode> serverNodes)
        {
            // Unlike the volume list, the confirmation does not show the selected items.
            var isResponded = view.ShowConfirmActionMessage(ManagementStrings.Remove());
            if (!isResponded)
            {
                return;
            }

            var ids = GetIds(serverNodes);
            // A failed remove reports only the action name, not the underlying error.
            ASyncInvoke(
                () => api.RemoveServers(ids),
                RebuildView,
                obj => view.ShowActionErrorMessage(ManagementStrings.Remove()));
        }

        /// <summary>
        /// Starts or stops the specified server nodes.
        /// </summary>
        /// <param name="serverNodes">The server nodes.</param>
        /// <param name="start">if set to <c>true</c> servers will be started, otherwise they will be stopped.</param>
        private void StartStopAction(IList<ServerNode> serverNodes, bool start)
        {
            // Only stopping is confirmed; starting runs at once.
            var confirmed = GetConfirmation(start);
            if (!confirmed)
            {
                return;
            }

            var ids = GetIds(serverNodes);
            ASyncInvoke(() => api.StartStopServer(ids, start), RebuildView, obj =>
                {
                    var message = start ? ManagementStrings.Start() : ManagementStrings.Stop();
                    this.view.ShowActionErrorMessage(message);
                });
        }

        /// <summary>
        /// Asks for confirmation only if the starting/stopping action is about to stop servers.
        /// </summary>
        /// <param name="start">
        /// Indicates if starting or stopping action is chosen.
        /// </param>
        /// <returns>
        /// Returns true for starting and select yes otherwise.
        /// </returns>
        private bool GetConfirmation(bool start)
        {
            // Short-circuits, so the stop dialog is shown only when start is false.
            return start || this.view.ShowConfirmActionMessage(ManagementStrings.Stop());
        }

        /// <summary>
        /// Configures the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        private void ConfigureAction(ServerNode node)
        {
            // Only the commit handler is attached; it is detached in the success callback, so a
            // window closed without a successful commit keeps the handler.
            var w = view.CreateConfigureServerWindow(node);
            w.OnCommit += this.OnConfigureServerCommit;
            this.Snapin.ShowDialog(w);
        }

        /// <summary>
        /// Called when configure server window commits.
        /// </summary>
        /// <param name="sender">The sender.</param>
        private void OnConfigureServerCommit(object sender)
        {
            // Values are copied on the UI thread before the background call so it does not touch
            // the window.
            var serverWindow = (IConfigureServerWindow)sender;
            var originalServer = serverWindow.OriginalServerNode;
            var severId = serverWindow.ServerId;
            var maxConn = serverWindow.Connections;
            var port = serverWindow.Port;
            var ssl = serverWindow.UseSsl;
            var subject = serverWindow.CertificateSubject;
            var issuer = serverWindow.CertificateIssuer;

            ASyncInvoke(() =>
                {
                    // Each setting is sent only when it differs from the node as loaded, so an
                    // unchanged dialog makes no server calls.
                    if (maxConn != originalServer.MaxConnections)
                    {
                        api.SetMaxConnections(severId, maxConn);
                    }

                    if (SslConfigurationChanged(originalServer, port, ssl, subject, issuer))
                    {
                        // With SSL off, subject and issuer are sent as null whatever the window
                        // holds.
                        api.SetSslParameters(severId, ssl, port, ssl ? subject : null, ssl ? issuer : null);
                    }
                },
                () =>
                {
                    // Detached before closing so a later commit from the same window does not run
                    // this handler again.
                    serverWindow.OnCommit -= this.OnConfigureServerCommit;

                    serverWindow.Close();
                    RebuildView();
                },
                (Exception e) =>
                {
                    DefaultErrorHandling(e, serverWindow);
                });
        }

        /// <summary>
        /// The is ssl configuration changed.
        /// </summary>
        /// <param name="originalServer">
        /// The original server.
        /// </param>
        /// <param name="port">
        /// The port.
        /// </param>
        /// <param name="ssl">
        /// The ssl.
        /// </param>
        /// <param name="subj">
        /// The subj.
        /// </param>
        /// <param name="issuer">
        /// The issuer.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private static bool SslConfigurationChanged(ServerNode originalServer, int port, bool ssl, string subj, string issuer)
        {
            // Port or SSL on/off changes always count; certificate subject and issuer count only
            // while SSL is on, since they are cleared when it is off.
            if (port != originalServer.BindPort)
            {
                return true;
            }

            if (ssl != originalServer.UseSslTransport)
            {
                return true;
            }

            if (ssl && subj != originalServer.CertificateSubjectName)
            {
                return true;
            }

            return ssl && issuer != originalServer.CertificateIssuerName;
        }

        /// <summary>
        /// Only server faults are shown in the window; any other exception is rethrown to the
        /// caller of this handler.
        /// </summary>
        private static void DefaultErrorHandling(Exception e, IConfigureServerWindow window)
        {
            if (!(e is System.ServiceModel.FaultException<ManagementServerFaultCode>))
            {
                throw e;
            }

            var err = AbstractPresenter.GetErrString(e);
            // An empty string is used when no error text can be derived, so the window never
            // receives null.
            window.ErrorMessage = err ?? string.Empty;
        }

        /// <summary>
        /// Gets the id.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <returns>The node's id.</returns>
        protected override int GetId(ServerNode node)
        {
            return node.ID;
        }
    }
}
