/*
 * Copies each part's container inventory from its container's characteristics whenever container
 * ids were requested.
 */
using System.Linq;
using Ralsalia.Server.Common.Database;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList.DataFetching
{
    public class ContainerMachineInventoryFetcher : DataFetcherBase
    {
        protected override void InternalFetch(ProgramListDataToFetch dataToFetch, ProgramListFetchedData data)
        {
            if (dataToFetch.ContainerIds != null && dataToFetch.ContainerIds.Any())
            {
                foreach (var dataPart in data.ObjectsToProcess)
                {
                    // Every part must already have a Container with Characteristics set.
                    // ContainerFetcher leaves Container unset for parts whose id was null.
                    dataPart.ContainerInventory = dataPart.Container.Characteristics.MachineInventory;
                }
            }
        }
    }
}
