namespace Ralsalia.Common.FileSystem
{
    /// <summary>
    /// The work stored with an overlapped request, which the IoThreadPool runs when the request
    /// completes.
    /// </summary>
    public abstract class IoThreadPoolTask
    {
        public abstract void Execute(int size, bool success, int errorCode);

        /// <summary>
        /// Called by each party that is done with the task; true is returned to the last one, which
        /// then frees the overlapped request.
        /// </summary>
        public abstract bool Seal();

        /// <summary>
        /// A synchronous task is executed by the thread that waits for it, not by the pool.
        /// </summary>
        public abstract bool IsSyncTask { get; }
    }
}
