using System;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Net.Client.Upgrade;
using Ralsalia.Net.Transport;
using Ralsalia.Net.DataTransfer;


namespace Ralsalia.Agent
{
	/// <summary>   Remote upgrade server transport proxy. </summary>
	public class RemoteUpgradeServerTransportProxy : RpcBasicProxy, IUpgradeServerChannel
	{
		#region IUpgradeServer Members

		/// <summary>    Downloads the installer. </summary>
		/// 
		/// <param name="requestId">			Identifier for the request. </param>
		/// <param name="values">				The values. </param>
		public void DownloadInstaller(long requestId, NamedValue[] values)
		{
			// Sends requestId and the named values as given. The reply is not returned here.
			base.SendRpcCommand(MessageOpcode.UpgradeServerDownloadInstaller, requestId, values);
		}

		///<summary>     Requests to report an event. </summary>
		/// 
		/// <param name="requestId">			Identifier for the request. </param>
		/// <param name="eventType">			Type of the event. </param>
		/// <param name="eventSeverity">		The event severity. </param>
		/// <param name="shortDescription">		Short description. </param>
		/// <param name="longDescription">		Long description. </param>
		/// <param name="exceptionDescription">	Description of the exception. </param>
		/// <param name="time">					The error time (UTC). </param>
		public void ReportEvent(
			long requestId,
			UpgradeServerEventType eventType,
			UpgradeServerEventSeverity eventSeverity,
			DateTime time,
			long shortDescription,
			long longDescription,
			string exceptionDescription)
		{
			// Unlike the main server's ReportEvent, time is sent before the descriptions. The
			// argument order must match this method's parameter order.
			base.SendRpcCommand(
				MessageOpcode.UpgradeServerReportEvent,
				requestId,
				eventType,
				eventSeverity,
				time,
				shortDescription,
				longDescription,
				exceptionDescription);
		}

		#endregion

		#region IRemoteChannel Members

		/// <summary>
		/// Blocks until Close reports completion. If the notification never comes, this call does
		/// not return.
		/// </summary>
		public void Disconnect()
		{
			// A new synchronizer per call, so concurrent disconnects do not share a signal.
			Synchronizer synchronizer = new Synchronizer();

			base.TransportChannel.Close(synchronizer.NotifyComplete);

			synchronizer.BlockUntilNotifyComplete();
		}

		public void ReadNextMessage()
		{
			// Read next message
			// (Only after first time we got authenticated).
			base.TransportChannel.ReceiveNextMessage();
		}

		#endregion
	}
}
