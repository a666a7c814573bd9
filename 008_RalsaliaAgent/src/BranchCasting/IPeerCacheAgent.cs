/*
 * Declares an agent that requests a base image for a device from peers. It is guided by a
 * streaming manifest and writes through a file creator. One callback reports each available entry
 * with its path, signature and size, and another reports the overall status.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common;

namespace Ralsalia.Agent.BranchCasting
{
    public delegate void OnBaseImageAvailable(ServerError status);
    public delegate void OnBaseImageEntryAvailable(string path, Ralsalia.Common.Signatures.Signature signature, long size);
    public delegate void OnFileAvailable(ServerError status);

    public interface IPeerCacheAgent
    {
        void Startup();
        void Shutdown();
        void RequestBaseImage(long deviceId, ImageInfo imageInfo, IStreamingManifest manifest, IFileCreator fileCreator, bool initiateRetries, OnBaseImageAvailable callback, OnBaseImageEntryAvailable itemCallback);
        void CancelActiveRequests();
    }
}
