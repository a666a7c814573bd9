/*
 * Declares a downloader that is initialized with an agent, fetches the signatures missing from the
 * cache for an image and device, reports a ServerError through a callback, and can be aborted.
 */
using Ralsalia.Common.SerializedObjects;
using System.Collections.Generic;
using Ralsalia.Common.Signatures;
using System;
using Ralsalia.Common;

namespace Ralsalia.Agent.BranchCasting
{
    public interface IBranchReflectorFileDownloader
    {
        void Init(IAgent anAgent);
        bool IsActive { get; }
        void DownloadFiles(ImageInfo imageInfo, long contextDeviceId, IList<Signature> filesNotInCache, Action<ServerError> callback);
        void AbortDownload();
    }
}
