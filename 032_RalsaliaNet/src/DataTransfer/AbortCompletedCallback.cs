/*
 * Parameterless callback taken by the abort, cleanup and terminate calls.
 */
namespace Ralsalia.Net.DataTransfer
{
    public delegate void AbortCompletedCallback();
}
