/*
 * Keeps a dashboard control filled with statistics from the management API. Loading, showing and
 * refreshing the view each call ReloadCounters. The timer-driven PeriodicRefresh fetches the same
 * DashboardStats. UpdateView copies every statistic onto the control, and ClearView puts zeros and
 * empty values there instead. Link clicks on the control are forwarded as this presenter's own
 * events, so callers subscribe here rather than on the control. Close undoes every subscription
 * before calling the base Close.
 */
using System;
using System.Collections.Generic;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common;
using System.Windows.Forms;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class DashboardPresenter : TimerPresenter
    {
        private readonly IManagementApi api;
        private readonly IDashboardControl dashboardControl;
        private readonly IManagementView view;
        /// <summary>
        /// These events mirror the control's link events and fire only when the control raises its
        /// matching event.
        /// </summary>
        public event Action<NodeType> ControlLinkToViewAction;
        public event Action<EventType, EventSeverity> ControlLinkToEventAction;
        public event Action LinkToDownloadProgressAction;
        public event Action LinkToUploadProgressAction;
        public event Action LinkToComplianceAction;

        public DashboardPresenter(IManagementView view, IManagementApi api, System.Windows.Forms.Timer timer, IDashboardControl dashboardControl)
            : base(view.ViewEnvironment.ServerIP, view.ViewEnvironment.Snapin, timer)
        {
            this.view = view;
            this.api = api;

            this.dashboardControl = dashboardControl;

            // Load and RefreshAction share one handler. Closing calls Close, which detaches all of
            // these.
            this.view.Load += ReloadCounters;
            this.view.RefreshAction += ReloadCounters;
            this.view.Show += OnShow;
            this.view.Hide += OnHide;
            this.view.Closing += Close;

            dashboardControl.ControlLinkToViewAction += OnContorolLinkToViewAction;
            dashboardControl.ControlLinkToEventAction += OnLinkToEventsAction;

            dashboardControl.LinkToDownloadProgressAction += InvokeLinkToDownloadProgressAction;
            dashboardControl.LinkToUploadProgressAction += InvokeLinkToUploadProgressAction;
            dashboardControl.LinkToComplianceAction += InvokeLinkToComplianceAction;
        }

        public override void Close()
        {
            view.Load -= ReloadCounters;
            view.RefreshAction -= ReloadCounters;
            view.Show -= OnShow;
            view.Hide -= OnHide;
            view.Closing -= Close;

            dashboardControl.ControlLinkToViewAction -= OnContorolLinkToViewAction;
            dashboardControl.ControlLinkToEventAction -= OnLinkToEventsAction;

            dashboardControl.LinkToDownloadProgressAction -= InvokeLinkToDownloadProgressAction;
            dashboardControl.LinkToUploadProgressAction -= InvokeLinkToUploadProgressAction;
            dashboardControl.LinkToComplianceAction -= InvokeLinkToComplianceAction;

            base.Close();
        }

        /// <summary>
        /// InTransition is set before the query and reset both when the stats arrive and when the
        /// call fails.
        /// </summary>
        protected override void PeriodicRefresh()
        {
            InTransition = true;

            ASyncInvoke(() => api.DashboardStats(), stats =>
            {
                UpdateView(stats);
                InTransition = false;
            }, e => InTransition = false);
        }

        /// <summary>
        /// Calls the base OnShow first, then reloads the counters so that a shown dashboard always
        /// gets fresh numbers.
        /// </summary>
        protected override void OnShow()
        {
            base.OnShow();
            ReloadCounters();
        }

        /// <summary>
        /// Resizes the control and sets Refreshing before the query; UpdateView sets it back to
        /// false. On error, the view is cleared first and the exception is then thrown again from
        /// the handler.
        /// </summary>
        private void ReloadCounters()
        {
            dashboardControl.ResizeControl();
            dashboardControl.Refreshing = true;
            ASyncInvoke(() => api.DashboardStats(), UpdateView, e =>
            {
                ClearView();
                throw e;
            });

        }

        /// <summary>
        /// A null stats result takes the same path as a failed load and zeroes the view.
        /// </summary>
        private void UpdateView(DashBoardInfo stats)
        {
            if (stats == null)
            {
                ClearView();
            }
            else
            {
                dashboardControl.Refreshing = false;

                dashboardControl.ServerCriticalCount = stats.ServerEventsCount[EventSeverity.Critical];
                dashboardControl.ServerWarningCount = stats.ServerEventsCount[EventSeverity.Warning];
                dashboardControl.ServerInfoCount = stats.ServerEventsCount[EventSeverity.Info];

                dashboardControl.ClientCriticalCount = stats.ClientsEventsCount[EventSeverity.Critical];
                dashboardControl.ClientWarningCount = stats.ClientsEventsCount[EventSeverity.Warning];
                dashboardControl.ClientInfoCount = stats.ClientsEventsCount[EventSeverity.Info];

                dashboardControl.SetStatusValue(stats.TotalServers, stats.ServersUp);
                dashboardControl.LicenseType = stats.LicenseType;
                dashboardControl.ExpiryDate = stats.LicenseExpiryDate;

                // "pending" adds pending activations and pending restores. "used" counts online,
                // offline and pending-restore devices but not pending activations. For example, 10
                // online, 3 offline, 2 pending restore and 4 pending activation give pending 6 and
                // used 15.
                dashboardControl.CapacityStatus = new Dictionary<string, long>
                    {
                        {"licensed", stats.DevicesLicensed},
                        {"online", stats.DevicesOnline},
                        {"offline",  stats.DevicesOffline},
                        {"pending", stats.PendingActivationDevices + stats.PendingRestoreDevices},
                        {"used", stats.DevicesOnline + stats.DevicesOffline + stats.PendingRestoreDevices}
                    };
                dashboardControl.DPValue = stats.DataProtection;
                dashboardControl.ComplianceValue = stats.Compliance;

                dashboardControl.DesktopUpdatesTotalReady = stats.DesktopUpdatesTotalReady;
                dashboardControl.DesktopUpdates = stats.DesktopUpdates;

                dashboardControl.UploadWanStat = stats.UploadWanStat;
                dashboardControl.DownloadWanStat = stats.DownloadWanStat;
            }
        }

        /// <summary>
        /// Resets counts to zero, the status to null and the expiry to DateTime.MinValue.
        /// LicenseType is not touched and keeps its last value.
        /// </summary>
        private void ClearView()
        {

            dashboardControl.Refreshing = false;
            dashboardControl.ServerCriticalCount = 0;
            dashboardControl.ServerWarningCount = 0;
            dashboardControl.ServerInfoCount = 0;

            dashboardControl.ClientCriticalCount = 0;
            dashboardControl.ClientWarningCount = 0;
            dashboardControl.ClientInfoCount = 0;

            dashboardControl.SetStatusValue(null, null);
            dashboardControl.ExpiryDate = DateTime.MinValue;
            // Uses the same five keys as UpdateView, so the control always receives the full set
            // of capacity entries.
            dashboardControl.CapacityStatus = new Dictionary<String, long> { { "licensed", 0 }, { "online", 0 }, { "offline", 0 }, { "pending", 0 }, { "used", 0 } };
            dashboardControl.DPValue = 0;
            dashboardControl.ComplianceValue = 0;
            dashboardControl.DesktopUpdatesTotalReady = 0;
            // Five zeroed entries stand in for the desktop update figures.
            dashboardControl.DesktopUpdates = new int[5];

            // Empty byte arrays paired with 24 default-valued hour slots.
            dashboardControl.UploadWanStat = new WanStats() { BytesCompressed = new long[0], BytesUncompressed = new long[0], Hours = new DateTime[24] };
            dashboardControl.DownloadWanStat = new WanStats() { BytesCompressed = new long[0], BytesUncompressed = new long[0], Hours = new DateTime[24] };
        }

        /// <summary>
        /// Does nothing when no one has subscribed to ControlLinkToEventAction.
        /// </summary>
        private void OnLinkToEventsAction(EventType type, EventSeverity severity)
        {
            if (ControlLinkToEventAction != null)
            {
                ControlLinkToEventAction(type, severity);
            }
        }

        private void OnContorolLinkToViewAction(NodeType nodeType)
        {
            if (ControlLinkToViewAction != null)
            {
                ControlLinkToViewAction(nodeType);
            }
        }
        /// <summary>
        /// Copies the delegate to a local first, so the null check and the call use the same
        /// handler list.
        /// </summary>
        private void InvokeLinkToDownloadProgressAction()
        {
            var handler = LinkToDownloadProgressAction;
            if (handler != null)
                handler();
        }

        private void InvokeLinkToUploadProgressAction()
        {
            var handler = LinkToUploadProgressAction;
            if (handler != null)
                handler();
        }

        private void InvokeLinkToComplianceAction()
        {
            var handler = LinkToComplianceAction;
            if (handler != null)
                handler();
        }
    }
}
