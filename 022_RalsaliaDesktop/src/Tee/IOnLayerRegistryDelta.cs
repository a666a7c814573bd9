/*
 * Hook that receives a logical path and two loaded paths, pre and post.
 */
using System;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Tee
{
    public interface IOnLayerRegistryDelta
    {
        void OnLayerRegistryDelta(string logicalPath, String loadedPre, String loadedPost);
    }
}
