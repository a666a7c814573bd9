/*
 * Declares Lookup and Store keyed by ImageInfo, both returning path strings, plus a parameterless
 * Evict.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    public interface IManifestCache
    {
        string Lookup(ImageInfo imageInfo);
        string Store(ImageInfo imageInfo, string manifestPath);
        void Evict();
    }
}
