/*
 * Single lookup that returns a ManifestNode from an IStreamingManifest.
 */
using Ralsalia.Common;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Desktop.Shims
{
    public interface IComPlusScout
    {
        ManifestNode FindHighestClbNode(IStreamingManifest imageManifest);
    }
}
