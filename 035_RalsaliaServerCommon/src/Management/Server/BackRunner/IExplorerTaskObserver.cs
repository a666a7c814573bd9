using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.Management.Server.BackRunner {
    /// <summary>
    /// Provides API and hooks for the explorer related tasks
    /// </summary>
    public interface IExplorerTaskObserver {

        /// <summary>
        /// Called whenever a move task was created
        /// </summary>
        /// <param name="cvdId"></param>
        void SignalMoveTaskCreated(PvdId cvdId);

        /// <summary>
        /// Opens the file content for read (the server)
        /// </summary>
        /// <param name="cvdId"></param>
        /// <param name="sourceFileOpener"></param>
        /// <param name="path"></param>
        /// <param name="dataSignature"></param>
        /// <returns></returns>
        IFileStream OpenFileRead(PvdId cvdId, ICombinedFileOpener sourceFileOpener, string path, Signature dataSignature);

        /// <summary>
        /// Called when the observer should be shutted down.
        /// </summary>
        void Shutdown();
    }
}
