/*
 * Fills each part's CVD inventory when CVD ids were requested. It takes the inventory from the
 * CVD's container when there is one and otherwise reads it from the CVD's volume. Volume reads go
 * through WrapDiskOperation with the major code given to the constructor.
 */
using System.Linq;
using Ralsalia.Server.Common.Database;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList.DataFetching
{
    public class CvdMachineInventoryFetcher : DiskBasedDataFetcher
    {
        private readonly ServerEventMajorCode majorCode;

        public CvdMachineInventoryFetcher(ServerEventMajorCode majorCode)
        {
            this.majorCode = majorCode;
        }

        /// <summary>
        /// Skips parts whose Cvd is unset, as CvdFetcher may leave them.
        /// </summary>
        protected override void InternalFetch(ProgramListDataToFetch dataToFetch, ProgramListFetchedData data)
        {
            if (dataToFetch.CvdIds != null && dataToFetch.CvdIds.Any())
            {
                foreach (var dataPart in data.ObjectsToProcess)
                {
                    if (dataPart.Cvd == null)
                    {
                        continue;
                    }
                    dataPart.CvdInventory = ReadMachineInventory(dataPart.Cvd);
                }
            }
        }

        /// <summary>
        /// Order of sources: container characteristics, then an empty inventory when the container
        /// has none, then an empty inventory when there is no volume, and finally a read from the
        /// volume through the storage wrapper.
        /// </summary>
        private MachineInventory ReadMachineInventory(Pvd cvd)
        {
            if (cvd.Container != null)
            {
                if (cvd.Container.Characteristics != null)
                {
                    return cvd.Container.Characteristics.MachineInventory;
                }
                return new MachineInventory();
            }
            if (cvd.Volume == null)
            {
                return new MachineInventory();
            }
            var wrapper = ManagementEnvironment.GetFileSystemStorageWrapper();
            // The volume passed here supplies the name shown in any storage fault.
            return WrapDiskOperation(() => wrapper.GetCvdInventory(cvd.PvdId, cvd.Volume), majorCode,
                cvd.Volume);
        }
    }
}
