/*
 * Reads each CVD's machine inventory from file-system storage and records how the read turned out.
 * The per-entry work is handed to InternalFetcher from CvdObjectDataFetcher, which calls
 * GetMachineInventory with the CVD, its archive info, the output and the entry index.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers
{
    public class ValidationCvdMachineInventoryDataFetcher : CvdObjectDataFetcher
    {
        protected override void InternalFetch(ValidationDataIn dataToFetch, ValidationDataOut extractedData)
        {
            InternalFetcher(dataToFetch, extractedData, GetMachineInventory);
        }

        private void GetMachineInventory(Pvd cvd, ArchiveInfo archiveInfo, ValidationDataOut extData, int i)
        {
            Volume volume = cvd.Volume;

            CvdObjectFetchStatus cvdObjectFetchStatus;
            // The result is assigned whatever the outcome, and the status returned through the out
            // parameter decides which flags the switch below clears.
            extData.Info[i].CvdMachineInventory = TryFetchCvdObject(() => fileSystemStorageWrapper.GetCvdInventory(cvd.PvdId, volume, archiveInfo), out cvdObjectFetchStatus);

            switch (cvdObjectFetchStatus)
            {
                // A storage read failure clears only the fetched flag, because whether the
                // inventory exists is still unknown.
                case CvdObjectFetchStatus.ReadStorageFailure:
                    ClearFetchingResult(extData.Info[i], FetchingResult.CvdMachineInventoryFetched);
                    break;

                // A confirmed missing inventory clears both the fetched flag and the existence
                // flag.
                case CvdObjectFetchStatus.ObjectIsMissing:
                    ClearFetchingResult(extData.Info[i], FetchingResult.CvdMachineInventoryFetched);
                    ClearExistenceResult(extData.Info[i], ExistenceResult.CvdMachineInventoryExists);
                    break;

                // Every other status is treated as a successful read.
                default:
                    SafeSetEmptyAddRemovePrograms(extData.Info[i].CvdMachineInventory);
                    break;
            }
        }
    }
}
