/*
 * Copies values from the input into the output entry by entry, with no storage access. Domain info
 * and custom validation flags come from each input entry, while DownloadOnlyAssignment comes from
 * the request as a whole.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers
{
    public class ValidationPlainCopyableInfoDataFetcher : MappedDataFetcher
    {
        protected override void InternalFetch(ValidationDataIn dataToFetch, ValidationDataOut extractedData)
        {
            for (var i = 0; i < dataToFetch.Info.Count; i++)
            {
                extractedData.Info[i].DomainInfo = dataToFetch.Info[i].DomainInfo;
                extractedData.Info[i].CustomValidationFlags = dataToFetch.Info[i].CustomValidationFlags;
                // The single request-level value is repeated on every entry, so each entry can be
                // validated on its own.
                extractedData.Info[i].DownloadOnlyAssignment = dataToFetch.DownloadOnlyAssignment;
            }
        }
    }
}
