/*
 * Declares path builders: current and new image cache paths by identifier, an eviction directory
 * for a path, an ephemeral path for a file name, and a path for each SpecialPath value.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    public interface IPathLore
    {
        string ImageCachePath(ImageIdentifier identifier);
        string NewImageCachePath(ImageIdentifier identifier);
        string EvictionDirForPath(string path);
        string EphemeralPath(string fileName);
        string GetPath(SpecialPath path);
    }
}
