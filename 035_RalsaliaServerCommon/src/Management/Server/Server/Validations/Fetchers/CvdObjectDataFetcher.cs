using System;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers
{
    /// <summary>
    /// Base of the fetchers that read objects kept in the store of a CVD or of a layer.
    /// </summary>
    public abstract class CvdObjectDataFetcher : MappedDataFetcher
    {
        protected static readonly ILogger logger = LogFactory.GetLogger(typeof(CvdObjectDataFetcher));

        protected readonly IFileSystemStorageWrapper fileSystemStorageWrapper;

        protected CvdObjectDataFetcher()
        {
            fileSystemStorageWrapper = ManagementEnvironment.GetFileSystemStorageWrapper();
        }

        /// <summary>
        /// A null result means the object is missing; any exception means the store could not be
        /// read.
        /// </summary>
        protected static T TryFetchCvdObject<T>(Func<T> fetch, out CvdObjectFetchStatus status) where T : class
        {
            try
            {
                var result = fetch();
                status = result == null ? CvdObjectFetchStatus.ObjectIsMissing : CvdObjectFetchStatus.Fetched;
                return result;
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to read CVD object: {0}", ex.Message);
                status = CvdObjectFetchStatus.ReadStorageFailure;
                return null;
            }
        }

        /// <summary>
        /// Calls read for each entry with a CVD, with the snapshot the request names, if any.
        /// </summary>
        protected static void InternalFetcher(ValidationDataIn dataToFetch, ValidationDataOut extractedData, Action<Pvd, ArchiveInfo, ValidationDataOut, int> read)
        {
            for (var i = 0; i < extractedData.Info.Count; i++)
            {
                var cvd = extractedData.Info[i].Cvd;
                if (cvd == null)
                {
                    continue;
                }

                var archive = dataToFetch.Info[i].ArchiveInfo;
                read(cvd, archive == null ? null : new ArchiveInfo(archive.MachineVersion, archive.ArchiveTime), extractedData, i);
            }
        }
    }
}
