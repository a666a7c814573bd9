/*
 * Copies the machine inventory from the Device already stored on each output entry, so it only has
 * results after a fetcher that fills Device has run. It reads no storage, and it walks
 * extractedData rather than the input.
 */
namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers
{
    public class ValidationContainerMachineInventoryDataFetcher : MappedDataFetcher
    {
        protected override void InternalFetch(ValidationDataIn dataToFetch, ValidationDataOut extractedData)
        {
            for (int i = 0; i < extractedData.Info.Count; i++)
            {
                if ((extractedData.Info[i].Device != null) && (extractedData.Info[i].Device.Characteristics != null))
                {
                    extractedData.Info[i].DeviceMachineInventory = extractedData.Info[i].Device.Characteristics.MachineInventory;

                    SafeSetEmptyAddRemovePrograms(extractedData.Info[i].DeviceMachineInventory);
                }
                else
                {
                    // Clears only this bit, leaving the other flags as they are. An entry with a
                    // Device but no Characteristics is treated the same as one with no Device.
                    extractedData.Info[i].FetchingResult &= ~FetchingResult.DeviceMachineInventoryFetched;
                }
            }
        }
    }
}
