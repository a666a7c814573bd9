/*
 * Queue status that never asks tasks to stop; ThrowIfShouldStop does nothing.
 */
namespace Ralsalia.Common
{
    public class DummyQueueStatus : IQueueStatus
    {
        public bool TasksShouldStop
        {
            get { return false; }
        }

        public void ThrowIfShouldStop()
        {
        }
    }
}
