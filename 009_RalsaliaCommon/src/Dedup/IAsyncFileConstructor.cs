/*
 * File constructor that adds an asynchronous stop, a count of pending file writes, and flushing.
 */
namespace Ralsalia.Common.Dedup
{
    public interface IAsyncFileConstructor : IFileConstructor
    {
        void AsyncStop(ServerError status, System.Action<ServerError, bool> callback);
        void IncrementFilesToBeWrittenCount();
        void NotifyFileWasWritten(ServerError status);
        void Flush();
    }
}
