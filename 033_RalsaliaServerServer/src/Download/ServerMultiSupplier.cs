/*
 * Customises a multi-file download supplier for the server. It adds handling for failures that
 * occur when a file is opened for download. A SisErrorException sets the status to DiskReadFailed,
 * adds one to the volume's SIS-inconsistency metric and logs a critical event that identifies the
 * volume, path, CVD and signature. This override leaves other exception types alone: it changes no
 * status and logs nothing for them.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Events;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Permissions;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;
using Ralsalia.Net;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.StatisticsInfrastructure;

namespace Ralsalia.Server.Server.Download
{
    public class ServerMultiSupplier : MultiFileSupplier
    {
        private readonly IServerEnvironment serverEnvironment;
        /// <summary>
        /// The CVD being served; its volume and identity are used only to label the metric and the
        /// event when a SIS error occurs.
        /// </summary>
        private readonly Pvd cvd;

        /// <summary>
        /// Passes all shared arguments to the base supplier and keeps only the server environment
        /// and the CVD for error reporting.
        /// </summary>
        public ServerMultiSupplier(ISupplierQueue supplierQueue, IFileOpenerIndex fileOpeners, IDedupIndex dedupIndex, IMetaDataCache metaDataCache, Action<ServerError> completionCallback, UpdateProgressCallback itemCallback, INetEnvironment netEnvironment, bool volatileSource, IServerEnvironment serverEnvironment, Pvd cvd, IOptimizationOptions optimizationOptions)
            : base(supplierQueue, fileOpeners, dedupIndex, metaDataCache, completionCallback, itemCallback, netEnvironment, optimizationOptions, volatileSource)
        {
            this.serverEnvironment = serverEnvironment;
            this.cvd = cvd;
        }

        /// <summary>
        /// Only SisErrorException is handled; for any other exception this method returns without
        /// touching Status.
        /// </summary>
        protected override void HandleOpenException(Exception exception, string path, Signature signature)
        {
#pragma warning disable 612,618
            if (exception is SisErrorException)
            {
                Status = new ServerError(ServerError.Code.DiskReadFailed);
                // The metric grows by exactly one per failed open and is keyed by the id of the
                // CVD's volume.
                CommonServerStatisticsInfrastructure.TryIncrementSparseStatisticAtVolume(MetricType.VolumeSISInconsistencyEvents, 1, cvd.Volume.Id);
                
                // Event arguments are passed in a fixed order: volume name, volume path, the
                // failing path, CVD name, CVD id, file signature, then the download permission
                // key.
                serverEnvironment.EventLogger.ReportAndLogEvent(EventSeverity.Critical, ServerEventMajorCode.UNABLE_TO_WRITE_TO_SIS, ServerEventMinorCode.PATH, exception,
                    new[] {
                        cvd.Volume.Name, cvd.Volume.Path,
                        path,
                        cvd.Name,
                        cvd.PvdId.ToString(),
                        signature.ToString(),
                        PermissionKeysString.Download
                    });
            }
#pragma warning restore
        }
    }
}
