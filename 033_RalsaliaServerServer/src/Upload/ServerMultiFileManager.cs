/*
 * Adapts the shared multi-file stream manager to the server by overriding two base-class hooks.
 * The constructor forwards every dependency except the server environment and the Pvd to the base
 * class; those two are kept only for error reporting. One hook decides from an exception's type
 * whether the temporary entry counts as corrupted. The other reacts to previous-version errors,
 * but only for SisErrorException, by adding to a per-volume SIS inconsistency metric and logging a
 * critical event.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.StatisticsInfrastructure;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;
using Ralsalia.Server.Server.RequestStates;
using Ralsalia.Common.Events;
using Ralsalia.Server.Common;

namespace Ralsalia.Server.Server.Upload
{
    public class ServerMultiFileManager : MultiFileStreamManager
    {
        private readonly IServerEnvironment serverEnvironment;
        /// <summary>
        /// Supplies the volume id, volume name and path, Pvd name and Pvd id written into the
        /// previous-version error report.
        /// </summary>
        private readonly Pvd cvd;

        public ServerMultiFileManager(IFileCreator fileSystem, ICombinedFileOpener combinedFileOpener,
                                              IFileSignatureStore fileSignatureStore, IStagingArea stagingArea,
                                              IChunkStoreCache chunkCache,
                                              CompletionCallback completionCallback,
                                              StreamProgressCallback streamProgressCallback,
                                              IAsyncFileConstructor fileConstructor,
                                              bool shouldStopFileConstructor,
                                              IMetaDataCache metaDataCache, int cacheLargeFilePercentLimit,
                                              bool brCachingMode,
                                              INetEnvironment netEnvironment, IServerEnvironment serverEnvironment, Pvd cvd)
            : base(fileSystem, combinedFileOpener, fileSignatureStore, stagingArea, chunkCache, completionCallback, streamProgressCallback, 
                    fileConstructor, shouldStopFileConstructor, metaDataCache, cacheLargeFilePercentLimit, brCachingMode, netEnvironment)
        {
            this.serverEnvironment = serverEnvironment;
            this.cvd = cvd;
        }
        protected override bool IfTempEntryIsCorrupted(Exception e)
        {

            Type exceptionType = e.GetType();
            // This compares the exact runtime type, so subclasses of these three types do not
            // match on this line, such as ObjectDisposedException, which derives from
            // InvalidOperationException.
            bool result = exceptionType == typeof(System.IO.InvalidDataException) || exceptionType == typeof(InvalidOperationException) || exceptionType == typeof(NotSupportedException);
            if (result)
            {
                return true;
            }
            // SisErrorException is tested with 'is', so its subclasses count as well.
            if (e is SisErrorException)
            {
                return true;
            }
            return false;
        }
        protected override void LogPreviousVersionError(Exception exception, string path, Signature signature)
        {
            // Other exceptions leave no metric and no event.
            if (!(exception is SisErrorException))
            {
                return;
            }
            // Counts one inconsistency against the volume that holds this Pvd.
            CommonServerStatisticsInfrastructure.TryIncrementSparseStatisticAtVolume(
                MetricType.VolumeSISInconsistencyEvents, 1, cvd.Volume.Id);
            // The values after the exception fill the event text: volume name and path, the file
            // path, Pvd name and id, the signature and the label Upload.
            serverEnvironment.EventLogger.ReportAndLogEvent(
                EventSeverity.Critical, (unchecked((ServerEventMajorCode)0x271AU)),
                                        (unchecked((ServerEventMinorCode)0x2725U)), exception,
                                        cvd.Volume.Name, cvd.Volume.Path,
                                        path, cvd.Name, cvd.PvdId.ToString(), signature.ToString(), "Upload");
        }
    }
}
