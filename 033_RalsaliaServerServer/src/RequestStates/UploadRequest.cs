/*
 * Keeps the state of one upload request from creation to teardown. The constructor stores the
 * endpoint image info and builds an in-progress SubTransaction, whose type comes from a config
 * flag, the endpoint image version and the pvd's last upload time. Termination first waits for the
 * data handler to terminate. It then reports the status to that handler, stops the file
 * constructor and runs Cleanup. Cleanup updates the shared active-upload counter and metric,
 * releases the throttle handle and completes any pending dedup manifest supplier before handing
 * off to the base class.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Common.StatisticsInfrastructure;
using Ralsalia.Server.Common.Utils;

namespace Ralsalia.Server.Server.RequestStates
{
    public class UploadRequest : SimpleUploadRequest
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(UploadRequest));
        private readonly StatManager<CounterNames> statMgr = StatManager<CounterNames>.Instance;

        private readonly IThrottleManager throttleManager;
        private readonly IConfigEnvironment configEnv;

        #region Public_API

        public Signature ManifestUniqueIdentifier { get; set; }
        public Signature TempManifestUniqueIdentifier { get; set; }
        public EndPointImageInfo RequestEndPointImageInfo { get; private set; }
        public bool IsResume { get; set; }
        public bool IsCommittingUpload { get; private set; }
        public IStagingArea StagingArea { get; set; }
        public ThrottleRequestHandle UploadThrottleHandle { get; set; }
        public IStreamSupplier DedupManifestSupplier { get; set; }
        public IFileSignatureStore CurrentVersionFileSignatureStore { get; set; }

        #endregion

        #region Constructors

        public UploadRequest(long requestId, IServerEnvironment env, IConfigEnvironment configEnv, Pvd pvd, EndPointImageInfo endPointImgInfo, bool isCommittingUpload, IThrottleManager throttleManager)
            : base(requestId, env)
        {
            this.throttleManager = throttleManager;
            this.configEnv = configEnv;

            RequestEndPointImageInfo = endPointImgInfo;
            IsCommittingUpload = isCommittingUpload;

            // The target image version comes straight from the endpoint and is also used as the
            // transaction's version.
            var toImageDesc = new ImageIdentifier(0, endPointImgInfo.MachineImageVersion);

            var currentTime = DateTime.UtcNow;

            var transactionType = GetUploadTransactionType(pvd, endPointImgInfo);

            // The same UTC timestamp is passed twice, so both recorded times match at creation.
            TransactionInfo = new Common.Entities.SubTransaction(pvd.PvdId, pvd.Name, currentTime, currentTime, transactionType, toImageDesc.Version)
                {
                    ServerId = env.ServerCommonEnvironment.ServerId,
                    Status = ServerError.InProgress
                };
        }

        /// <summary>
        /// Checks run in order, so the config flag wins: with data protection off, even a first
        /// upload is Sync. Otherwise, a default image version with a null LastUploadTime gives
        /// DayZero, and any other combination gives SteadyState.
        /// </summary>
        private TransactionType GetUploadTransactionType(Pvd pvd, EndPointImageInfo endPointImgInfo)
        {
            if (ImageManagementOnly(pvd))
                return TransactionType.Sync;

            if ((endPointImgInfo.MachineImageVersion.Equals(ImageVersion.DefaultVersion)) && (pvd.LastUploadTime == null))
                return TransactionType.DayZero;
            
            return TransactionType.SteadyState;
        }
        private bool ImageManagementOnly(Pvd pvd)
        {
            // A missing "dataProtectionEnabled" key reads as true, so only an explicit false makes
            // the request image-management-only.
            return (!configEnv.GetConfigBool("dataProtectionEnabled", true));
        }

        #endregion

        #region State Termination

        public override void Terminate(TerminationSource terminationSource, AbortCompletedCallback callback)
        {
            logger.TraceFormat("Terminating active uploads, cancelled={0}", terminationSource);
            // CompleteTermination runs as the continuation, either after the data handler finishes
            // terminating or at once when there is no handler.
            TerminateActiveDataHandler(() => CompleteTermination(terminationSource, callback));
        }

        private void CompleteTermination(TerminationSource terminationSource, AbortCompletedCallback callback)
        {
            try
            {
                ServerError serverError = ToServerError(terminationSource);

                if (DataHandler != null)
                {
                    // The termination source, converted to a ServerError, is reported to the
                    // handler after it has been terminated.
                    DataHandler.XmitComplete(serverError);
                }

                TearDownFileConstructor(serverError);

                // forceSync is false here, and the caller's callback is passed through to the base
                // cleanup.
                Cleanup(false, callback);
            }
            catch (Exception ex)
            {
                logger.Error("Unhanled exception terminating request", ex);
                // If termination throws, the callback is still invoked so the caller is not left
                // waiting, although the remaining cleanup steps are skipped.
                callback();   
            }
        }

        public override void Cleanup(bool forceSync, AbortCompletedCallback callback)
        {
            statMgr.Decrement(CounterNames.NumActiveUploads);
            // The decremented count is read back from the shared StatManager and published, so the
            // metric tracks all active uploads on the server.
            CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(MetricType.ServerActiveUploads, statMgr.Get(CounterNames.NumActiveUploads));
            ReleaseUploadThrottleHandler();

            if (DedupManifestSupplier != null)
            {
                // A supplier that has not yet completed is completed with its current status. The
                // reference is then cleared so a later Cleanup skips it.
                if (!DedupManifestSupplier.WasCompleted)
                {
                    DedupManifestSupplier.OnComplete(DedupManifestSupplier.Status);
                }
                DedupManifestSupplier = null;
            }
            base.Cleanup(forceSync, callback);
        }

        public void ReleaseUploadThrottleHandler()
        {
            if (UploadThrottleHandle == null)
            {
                return;
            }

            // The sent-upload counter is decremented only for a handle that is not yet done. The
            // handle is released in either case.
            if (!UploadThrottleHandle.IsDone)
            {
                statMgr.Decrement(CounterNames.ThrottlingCounterUploadSent);
            }

            throttleManager.ReleaseHandle(UploadThrottleHandle);
            // Clearing the handle makes a repeated call return early instead of releasing it
            // twice.
            UploadThrottleHandle = null;
        }

        private void TearDownFileConstructor(ServerError terminationStatus)
        {
            if (UploadFileConstructor != null)
            {
                UploadFileConstructor.Stop(terminationStatus);
            }
        }

        private void TerminateActiveDataHandler(Action callback)
        {
            if (DataHandler != null)
            {
                DataHandler.Terminate(callback.Invoke);
            }
            else
            {
                callback();
            }
        }

        #endregion

        #region Overridden get properties

        /// <summary>
        /// These overrides return fixed values: the request ends on upload, is kept on download
        /// cancel, and is never a BI caching request, whatever identifier is given.
        /// </summary>
        public override bool IsTerminateOnUpload()
        {
            return true;
        }

        public override bool IsTerminateOnCancelDownload()
        {
            return false;
        }

        public override bool IsBiCachingRequest(ImageIdentifier biIdentifier)
        {
            return false;
        }

        #endregion
    }
}
