/*
 * Declares the operations of one server-side download: creating a request from full download info,
 * reporting block-sized file and byte progress, and adding a priority file by data and meta
 * signature. It can also release its throttle handler and terminate or finish with a status.
 */
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Server.RequestStates;

namespace Ralsalia.Server.Server.Download
{
    public interface IDownloadManager
    {
        DownloadRequest CreateDownloadRequest(FullDownloadInfo downloadInfo);
        void TransferData(int blockSize, long filesCurrent, long filesTotal, long filesDownload, long bytesCurrent, long bytesTotal, long bytesDownload);
        void AddPriorityFile(Signature dataSignature, Signature metaSignature);
        void ReleaseDownloadBiThrottleHandler();
        void Terminate(TerminationSource terminationSource);
        void Finish(Ralsalia.Common.ServerError status);
    }
}
