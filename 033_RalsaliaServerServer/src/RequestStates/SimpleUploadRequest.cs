using Ralsalia.Common.Dedup;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.DataTransfer;

namespace Ralsalia.Server.Server.RequestStates
{
    /// <summary>
    /// An upload of files from the client. Alone it carries one file (a sysreport or a
    /// CVD object); UploadRequest adds the CVD upload, whose file constructor and CVD totals are
    /// kept here.
    /// </summary>
    public class SimpleUploadRequest : DataTransferRequestBase
    {
        public SimpleUploadRequest(long requestId, IServerEnvironment env)
            : base(env, requestId)
        {
        }

        public IAsyncFileConstructor UploadFileConstructor { get; set; }

        public string PvdDriveLetters { get; set; }

        public long TotalPvdSize { get; set; }

        public long TotalPvdFileCount { get; set; }

        public long TotalPvdEfsSize { get; set; }

        public long TotalPvdEfsFileCount { get; set; }

        /// <summary>
        /// Only a cleanup happens; the termination source is not used.
        /// </summary>
        public override void Terminate(Ralsalia.Server.Common.Server.TerminationSource terminationSource, AbortCompletedCallback callback)
        {
            Cleanup(false, callback);
        }

        /// <summary>
        /// A new upload of the same client replaces this one.
        /// </summary>
        public override bool IsTerminateOnUpload()
        {
            return true;
        }

        public override bool IsTerminateOnCancelDownload()
        {
            return false;
        }

        public override bool IsBiCachingRequest(ImageIdentifier biIdentifier)
        {
            return false;
        }
    }
}
