/*
 * Declares a path scan test, eviction and serialization of a streaming manifest, upload
 * completion, clearing last-uploaded state for given hints, and a full Clear.
 */
using System.Collections.Generic;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Desktop.Service
{
    public interface IPstLore
    {
        bool ShouldNotScan(string path);
        void EvictAndSerialize(IStreamingManifest manifest);
        void FinishUpload();
        void ClearLastUploaded(IEnumerable<string> hints);
        void Clear();
    }
}
