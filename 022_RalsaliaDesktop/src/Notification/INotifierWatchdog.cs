/*
 * Gives the service a single call to report to the notifier that it is still alive.
 */
#region

#endregion

namespace Ralsalia.Desktop.Notification
{
	public interface INotifierWatchdog
	{
		void ServiceIsAlive();
	}
}
