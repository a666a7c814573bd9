using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.FileSystem.Flattening
{
    /// <summary>
    /// The base image (core layer) and app layers an image of a CVD was made on; the core layer
    /// is null when none is known.
    /// </summary>
    public class LayersInfo
    {
        public ImageIdentifier CoreLayer { get; set; }

        public IList<ImageIdentifier> AppLayers { get; set; }
    }
}
