/*
 * Result of IExecutionController.AddTask: Completed, Pending or Rejected, numbered 0 to 2.
 */
namespace Ralsalia.Net.DataTransfer
{
    public enum AsyncOperationStatus
    {
        Completed, Pending, Rejected
    }
}
