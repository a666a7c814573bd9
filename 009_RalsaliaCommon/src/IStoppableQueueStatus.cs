/*
 * Stop coordination for a queue: tasks report their start and end by id, and WaitForTermination
 * takes a completion callback.
 */
namespace Ralsalia.Common
{
    public delegate void OnStoppableQueueStopped();

    public interface IStoppableQueueStatus
    {
        bool TerminateTaskIfShouldStop(object taskId);
        bool StoppableTaskStarted(object taskId);
        void StoppableTaskTerminated(object taskId);
        void WaitForTermination(OnStoppableQueueStopped onQueueStopped);
    }
}
