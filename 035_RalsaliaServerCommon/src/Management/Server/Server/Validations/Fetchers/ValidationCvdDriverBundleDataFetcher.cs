using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers
{
    /// <summary>
    /// Reads the driver bundle kept in each CVD's store.
    /// </summary>
    public class ValidationCvdDriverBundleDataFetcher : CvdObjectDataFetcher
    {
        protected override void InternalFetch(ValidationDataIn dataToFetch, ValidationDataOut extractedData)
        {
            InternalFetcher(dataToFetch, extractedData, GetDriverBundle);
        }

        private void GetDriverBundle(Pvd cvd, ArchiveInfo archiveInfo, ValidationDataOut extData, int i)
        {
            CvdObjectFetchStatus status;
            extData.Info[i].CvdDriverBundle = TryFetchCvdObject(() => fileSystemStorageWrapper.GetCvdObject<DriverBundle>("driverBundle.xml", cvd.PvdId, cvd.Volume, archiveInfo), out status);

            if (status == CvdObjectFetchStatus.ObjectIsMissing)
            {
                ClearExistenceResult(extData.Info[i], ExistenceResult.CvdDriverBundleExists);
            }
            if (status != CvdObjectFetchStatus.Fetched)
            {
                ClearFetchingResult(extData.Info[i], FetchingResult.CvdDriverBundleFetched);
            }
        }
    }
}
