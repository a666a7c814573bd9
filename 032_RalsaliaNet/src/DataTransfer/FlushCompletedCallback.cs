/*
 * Parameterless callback taken by IExecutionController.Flush.
 */
namespace Ralsalia.Net.DataTransfer
{
    public delegate void FlushCompletedCallback();
}
