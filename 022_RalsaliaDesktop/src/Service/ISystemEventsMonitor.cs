/*
 * Reacts to activation status changes and to driver changes.
 */
#region

using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface ISystemEventsMonitor
	{
		void HandleActivationStatusChange();

		void HandleDriversChanged();
	}
}
