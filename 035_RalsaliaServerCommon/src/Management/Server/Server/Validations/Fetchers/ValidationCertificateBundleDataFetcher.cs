using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers
{
    /// <summary>
    /// Reads the certificate bundle kept in each CVD's store.
    /// </summary>
    public class ValidationCertificateBundleDataFetcher : CvdObjectDataFetcher
    {
        protected override void InternalFetch(ValidationDataIn dataToFetch, ValidationDataOut extractedData)
        {
            InternalFetcher(dataToFetch, extractedData, GetCertificateBundle);
        }

        private void GetCertificateBundle(Pvd cvd, ArchiveInfo archiveInfo, ValidationDataOut extData, int i)
        {
            CvdObjectFetchStatus status;
            extData.Info[i].CertificateBundle = TryFetchCvdObject(() => fileSystemStorageWrapper.GetCertificateBundle(cvd.PvdId, cvd.Volume, archiveInfo), out status);

            if (status == CvdObjectFetchStatus.ObjectIsMissing)
            {
                ClearExistenceResult(extData.Info[i], ExistenceResult.CertificateBundleExists);
            }
            if (status != CvdObjectFetchStatus.Fetched)
            {
                ClearFetchingResult(extData.Info[i], FetchingResult.CertificateBundleFetched);
            }
        }
    }
}
