/*
 * Callback an ExecutionHandler receives to mark a task finished, by name.
 */
namespace Ralsalia.Net.DataTransfer
{
    public delegate void MarkCompletionCallback(string name);
}
