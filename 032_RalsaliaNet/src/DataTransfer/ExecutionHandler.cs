/*
 * Handler registered through RegisterHandler, given a task and its MarkCompletionCallback.
 */
namespace Ralsalia.Net.DataTransfer
{
    public delegate void ExecutionHandler(IExecutionTask task, MarkCompletionCallback markCompletionCallback);
}
