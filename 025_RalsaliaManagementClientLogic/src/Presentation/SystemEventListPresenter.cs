/*
 * Connects an event list view to the management API. Acknowledge, reinstate, delete and property
 * requests from the view become API calls passed to ASyncInvoke, most of them with RebuildView as
 * the follow-up. A go-to-CVD request looks up the CVD and moves the view to its node. When the
 * view is shown, a pending event request for the server is used once and turned into list filters.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
	public class SystemEventListPresenter : SimpleListPresenter<EventInfo>
	{
		private readonly IManagementApi api;
		private readonly IEventListView eventListView;

		public SystemEventListPresenter( IEventListView eventListView, IManagementApi api, IPagingModel<EventInfo> pagingModel, Timer timer )
			: base( eventListView, pagingModel, timer )
		{
			this.api = api;
			this.eventListView = eventListView;

			// Every handler attached here is detached again in Close, before the base presenter
			// closes.
			eventListView.AcknowledgeAction += AckEvents;
			eventListView.ReinstateAction += UnAckEvents;
			eventListView.DeleteAction += DeleteEvents;
			eventListView.DeleteAllAction += DeleteAllEvents;
			eventListView.DeleteAllAckAction += DeleteAllAckEvents;

			eventListView.ShowPropertiesAction += ShowEventProperties;

			eventListView.Show += SetFilters;
			eventListView.GoToCvdAction += GoToCvd;
		}

		public override void Close()
		{
			eventListView.AcknowledgeAction -= AckEvents;
			eventListView.ReinstateAction -= UnAckEvents;
			eventListView.DeleteAction -= DeleteEvents;
			eventListView.DeleteAllAction -= DeleteAllEvents;
			eventListView.DeleteAllAckAction -= DeleteAllAckEvents;

			eventListView.ShowPropertiesAction -= ShowEventProperties;
			eventListView.Show -= SetFilters;
			eventListView.GoToCvdAction -= GoToCvd;

			base.Close();
		}

		private void SetFilters()
		{
			// The pending request is stored per server address in the snap-in's view request
			// arguments.
			var request = eventListView.ViewEnvironment.Snapin.GetViewRequestArgs( eventListView.ViewEnvironment.ServerIP ).EventRequest;
			if ( request == null )
			{
				return;
			}

			// Setting the request to null means it is applied only on the first Show after it was
			// placed.
			eventListView.ViewEnvironment.Snapin.GetViewRequestArgs( eventListView.ViewEnvironment.ServerIP ).EventRequest = null;

			if ( request.ClearFilters )
			{
				ClearUserAndQuickSearchFilters();
				RebuildView();
				return;
			}

			// The three equality filters show unacknowledged events of the requested type and
			// severity; type and severity are cast to byte for comparison.
			var filterDescriptions = new List<FilterDescription>
			{
				new FilterDescription( ElementProperties.EVENT_TYPE, QueryFilterOperator.Eq, (byte) request.Type ),
				new FilterDescription( ElementProperties.EVENT_SEVERITY, QueryFilterOperator.Eq, (byte) request.Severity ),
				new FilterDescription( ElementProperties.EVENT_ACK, QueryFilterOperator.Eq, false )
			};

			SetFilters( filterDescriptions );
		}

		private void ShowEventProperties( EventInfo evnt )
		{
			// The description is filled by the first delegate and read by the second, which shows
			// it with the event.
			string description = "";
			ASyncInvoke(
				() => { description = api.GetEventException( evnt.EventId ); },
				() => eventListView.ShowEventDescription( evnt, description ) );
		}

		private void DeleteAllEvents()
		{
			// With no user filter rows the confirmation asks about deleting all events; otherwise
			// it asks about deleting the events the filter matches.
			EventListViewActions action = UserFilter.RowDescriptions.Count == 0 ?
				EventListViewActions.DeleteAll : EventListViewActions.DeleteEvents;

			bool confirmed = eventListView.ShowConfirmActionMessage( action );
			if ( confirmed )
			{
				// The deletion uses the user filter's query expression, so it covers every event
				// that filter matches and not just the events on the current page.
				ASyncInvoke( () => api.DeleteEventsByFilter( (FilterExpression) UserFilter.GetQueryExpression() ), RebuildView );
			}
		}

		private void DeleteAllAckEvents()
		{
			bool confirmed = eventListView.ShowConfirmActionMessage( EventListViewActions.DeleteAllAck );
			if ( confirmed )
			{
				ASyncInvoke( () => api.DeleteAllAcknowledgedEvents(), RebuildView );
			}
		}

		private void DeleteEvents( IList<EventInfo> events )
		{
			ASyncInvoke( () => api.DeleteEvents( GetIds( events ) ), RebuildView );
		}

		private void AckEvents( ICollection<EventInfo> events )
		{
			ASyncInvoke( () => api.AckEvents( GetIds( events ), true ), RebuildView );
		}

		private void UnAckEvents( ICollection<EventInfo> events )
		{
			ASyncInvoke( () => api.AckEvents( GetIds( events ), false ), RebuildView );
		}

		/// <summary>
		/// Returns the event ids in the same order as the events were given.
		/// </summary>
		private static IList<EventId> GetIds( ICollection<EventInfo> events )
		{
			IList<EventId> ids = new List<EventId>( events.Count );
			foreach ( EventInfo evnt in events )
			{
				ids.Add( evnt.EventId );
			}
			return ids;
		}

		private void GoToCvd( PvdId pvdId )
		{
			ManagementCvdInfo cvdInfo = null;

			ASyncInvoke( () =>
			{
				IList<ManagementCvdInfo> list = api.GetCVDs( new List<PvdId>
				{
					pvdId
				} );
				// The CVD is used only when the lookup returns exactly one entry; otherwise
				// cvdInfo stays null and the follow-up does nothing.
				if ( list.Count == 1 )
				{
					cvdInfo = list[0];
				}
			}, () =>
			{
				if ( cvdInfo == null )
				{
					return;
				}
				// The found CVD is stored for this server before navigating, and the node type
				// depends on whether it is a reference CVD.
				Snapin.GetViewRequestArgs( eventListView.ViewEnvironment.ServerIP ).CvdInfo = cvdInfo;
				eventListView.ViewEnvironment.GoToNode( cvdInfo.Reference ? NodeType.ReferenceCVD : NodeType.CVD );
			} );
		}
	}
}
