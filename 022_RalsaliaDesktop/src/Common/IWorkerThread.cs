/*
 * Lets callers wake a worker thread or stop it, gracefully or not.
 */
namespace Ralsalia.Desktop.Common
{
	public interface IWorkerThread
	{
		void Wakeup();

		void Abort(bool graceful);
	}
}
