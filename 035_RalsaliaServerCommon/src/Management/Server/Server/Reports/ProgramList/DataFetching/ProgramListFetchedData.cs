/*
 * Output of the fetch: report items whose layer fields LayerFetcher fills, plus the resolved
 * target base image and the added and removed app layer images.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList.DataFetching
{
    public class ProgramListFetchedData
    {
        public IList<ItemContainerForReport> ObjectsToProcess { get; set; }
        public BaseImage TargetBi { get; set; }

        public IList<BaseImage> AddedAppLayers { get; set; }
        public IList<BaseImage> RemovedAppLayers { get; set; }
    }
}
