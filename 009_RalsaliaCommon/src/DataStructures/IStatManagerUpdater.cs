/*
 * Receives task statistics events for enqueue, start and completion, each split by the heavy flag.
 */
namespace Ralsalia.Common.DataStructures
{
    public interface IStatManagerUpdater
    {
        void UpdateTaskExecutionCompleted(bool isHeavy);
        void UpdateTaskExecutionStart(bool isHeavy);
        void UpdateEnqueueTask(bool isHeavy);
    }
}
