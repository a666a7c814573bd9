/*
 * Declares a store of manifests keyed by image info and a context id. Adding a manifest returns a
 * disposable writer, which exposes a DataStream for the manifest data and a Commit method.
 */
using System;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Agent.BranchCasting
{
    public interface IBranchReflectorManifestStoreWriter : IDisposable
    {
        IFileStream DataStream { get; }
        void Commit();
    }

    public interface IBranchReflectorManifestStore
    {
        IStreamingManifest GetManifest(ImageInfo imageInfo, long contextId);
        IBranchReflectorManifestStoreWriter AddManifest(ImageInfo imageInfo, long contextId);
        bool RemoveManifest(ImageInfo imageInfo, long contextId);
        void Clear();
    }
}
