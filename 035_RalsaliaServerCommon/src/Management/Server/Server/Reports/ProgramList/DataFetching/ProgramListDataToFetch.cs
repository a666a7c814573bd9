/*
 * Request for LayerFetcher made of CVD, container and layer id lists, matched by index to the
 * report items, plus an optional target base image and the app layers to add or remove.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList.DataFetching
{
    public class ProgramListDataToFetch
    {
        public IList<PvdId> CvdIds { get; set; }
        public IList<ContainerId> ContainerIds { get; set; } 
        public IList<ImageIdentifier> LayerIds { get; set; }
        public ImageIdentifier BiIdentifier { get; set; }

        public IList<ImageIdentifier> AddedAppLayers { get; set; } 
        public IList<ImageIdentifier> RemovedAppLayers { get; set; } 
    }
}
