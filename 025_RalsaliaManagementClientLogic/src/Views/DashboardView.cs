/*
 * Hosts the dashboard control in a tree node and turns its links into moves to other nodes.
 * OnInitialize shows the refresh action on the node and subscribes to five link events on the
 * container control. It then creates a DashboardPresenter with the server API, a timer and the
 * control. Close detaches the same handlers. Before each move, a handler stores a request in the
 * server's view request args, either an event filter or a sort column for the client version
 * distribution view, and then goes to the target node.
 */
using System;

using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Timer = System.Windows.Forms.Timer;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;
namespace Ralsalia.Management.ClientLogic.Views
{
	public class DashboardView : ManagementView, ITreeNodeView
	{
		private IDashboardControl dashboardControl;
		private ITreeNodeViewEnvironment viewEnvironment;

		public override IPresenter OnInitialize()
		{
			base.OnInitialize();

			ViewEnvironment.ShowRefreshActionInTreeViewNode();

			// The container control must implement IDashboardControl, or this cast throws.
			dashboardControl = (IDashboardControl)((IManagementViewEnvironment)ViewEnvironment).ContainerControl;
			dashboardControl.ControlLinkToViewAction += OnContorolLinkToViewAction;
			dashboardControl.ControlLinkToEventAction += OnContorolLinkToEventAction;
			dashboardControl.LinkToDownloadProgressAction += OnLinkToUploadProgressAction;
			dashboardControl.LinkToUploadProgressAction += OnLinkToOperationProgressAction;
			dashboardControl.LinkToComplianceAction += OnLinkToComplianceAction;

			return new DashboardPresenter(this, ((IManagementViewEnvironment)ViewEnvironment).Snapin.ManagementApi(((IManagementViewEnvironment)ViewEnvironment).ServerIP), new Timer(), dashboardControl);
		}

		/// <summary>
		/// Removes exactly the handlers added in OnInitialize. It relies on OnInitialize having set
		/// dashboardControl first.
		/// </summary>
		public override void Close()
		{
			dashboardControl.ControlLinkToViewAction -= OnContorolLinkToViewAction;
			dashboardControl.ControlLinkToEventAction -= OnContorolLinkToEventAction;
			dashboardControl.LinkToDownloadProgressAction -= OnLinkToUploadProgressAction;
			dashboardControl.LinkToUploadProgressAction -= OnLinkToOperationProgressAction;
			dashboardControl.LinkToComplianceAction -= OnLinkToComplianceAction;
		}

		/// <summary>
		/// Stores an event request with the clicked type and severity before going to the events
		/// node.
		/// </summary>
		private void OnContorolLinkToEventAction(EventType type, EventSeverity severity)
		{
			// ReSharper disable once PossibleNullReferenceException
			SnapIn.GetViewRequestArgs(((IManagementViewEnvironment)ViewEnvironment).ServerIP).EventRequest = new EventRequest
			{
				Type = type,
				Severity = severity
			};
			ViewEnvironment.GoToNode(NodeType.EventsView);
		}

		private void OnContorolLinkToViewAction(NodeType nodeType)
		{
			// A plain link to the events view carries a request with ClearFilters set, instead of
			// a type and severity.
			if (nodeType == NodeType.EventsView)
			{
				// ReSharper disable once PossibleNullReferenceException
				SnapIn.GetViewRequestArgs(((IManagementViewEnvironment)ViewEnvironment).ServerIP).EventRequest = new EventRequest
				{
					ClearFilters = true
				};
			}

			ViewEnvironment.GoToNode(nodeType);
		}

		/// <summary>
		/// Subscribed to the control's LinkToUploadProgressAction. Like
		/// OnLinkToUploadProgressAction, it sorts the distribution view by operation progress
		/// before opening it.
		/// </summary>
		private void OnLinkToOperationProgressAction()
		{
			// ReSharper disable once PossibleNullReferenceException
			SnapIn.GetViewRequestArgs(((IManagementViewEnvironment)ViewEnvironment).ServerIP).CvdOrderBy = ElementProperties.CVD_CONTAINER_OPERATION_PROGRESS;
			ViewEnvironment.GoToNode(NodeType.ClientVersionDistributionView);
		}

		private void OnLinkToUploadProgressAction()
		{
			// ReSharper disable once PossibleNullReferenceException
			SnapIn.GetViewRequestArgs(((IManagementViewEnvironment)ViewEnvironment).ServerIP).CvdOrderBy = ElementProperties.CVD_CONTAINER_OPERATION_PROGRESS;
			ViewEnvironment.GoToNode(NodeType.ClientVersionDistributionView);
		}

		/// <summary>
		/// The compliance link sorts the same distribution view by compliance instead.
		/// </summary>
		private void OnLinkToComplianceAction()
		{
			// ReSharper disable once PossibleNullReferenceException
			SnapIn.GetViewRequestArgs(((IManagementViewEnvironment)ViewEnvironment).ServerIP).CvdOrderBy = ElementProperties.CVD_COMPLIANCE;
			ViewEnvironment.GoToNode(NodeType.ClientVersionDistributionView);
		}

		/// <summary>
		/// The setter also assigns the base property, so this typed field and the base class refer
		/// to the same environment.
		/// </summary>
		public ITreeNodeViewEnvironment ViewEnvironment
		{
			get { return viewEnvironment; }
			set
			{
				viewEnvironment = value;
				base.ViewEnvironment = value;
			}
		}
	}
}
