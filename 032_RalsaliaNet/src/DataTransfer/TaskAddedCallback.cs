/*
 * Callback given to AddTask, which receives the task that was added.
 */
namespace Ralsalia.Net.DataTransfer
{
    public delegate void TaskAddedCallback(IExecutionTask task);
}
