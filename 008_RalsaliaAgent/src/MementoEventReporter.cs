/*
 * Sends events through the agent when it is connected, and queues them when it is not or when the
 * server reports failure. ReportStoredEvents retries the queue, and any event that fails again
 * goes back on it. SetAgent must supply the agent first; until then every event is stored.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;

namespace Ralsalia.Agent
{
	public class MementoEventReporter : IEventReporter
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(MementoEventReporter));
		private readonly Queue<EventMemo> eventsToReport = new Queue<EventMemo>();
		private IAgent agent;

		public void ReportStoredEvents()
		{
			logger.TraceFormat("Reporting stored events.");
			Queue<EventMemo> queue;
			lock (eventsToReport)
			{
				// The queue is copied and cleared under the lock, and the events are sent outside
				// it, so events stored during the replay wait for the next call.
				queue = new Queue<EventMemo>(eventsToReport);
				eventsToReport.Clear();
			}
			foreach (EventMemo item in queue)
			{
				ReportEvent(item);
			}
		}

		private void ReportEvent(EventMemo eventMemo)
		{
			if (agent != null && agent.Connected)
			{
				// Each event's own callback runs only on success. A failed send stores the event
				// again, and its callback is not called.
				agent.ReportEvent(eventMemo.EventType, eventMemo.EventSeverity, eventMemo.ShortDescription, eventMemo.LongDescription, eventMemo.ExceptionDescription, eventMemo.Offset, delegate(ServerError serverError)
				{
					if (serverError.IsSuccess)
					{
						eventMemo.Callback(serverError);
					}
					else
					{
						StoreEvent(eventMemo);
					}
				});
			}
			else
			{
				// When there is no agent or it is disconnected, the event is stored without being
				// sent and no callback runs.
				StoreEvent(eventMemo);
			}
		}

		public void ReportEvent(EventType eventType, EventSeverity eventSeverity, long shortDescription, long longDescription, string exceptionDescription, TimeSpan timeOffset, Action<ServerError> callback)
		{
			ReportEvent(new EventMemo
			{
				EventType = eventType,
				EventSeverity = eventSeverity,
				ShortDescription = shortDescription,
				LongDescription = longDescription,
				ExceptionDescription = exceptionDescription,
				Offset = timeOffset,
				Callback = callback
			});
		}

		public void SetAgent(IAgent externalReporter)
		{
			agent = externalReporter;
		}

		private void StoreEvent(EventMemo eventMemo)
		{
			lock (eventsToReport)
			{
				logger.TraceFormat("Storing event for later reporting.");
				eventsToReport.Enqueue(eventMemo);
			}
		}
	}
}
