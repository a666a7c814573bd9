/*
 * Sets or clears network-operation permission on a batch of devices and returns one result per
 * requested id. Do seeds the results, fetches the container info records, and lets
 * ValidateContainerInfo fail any entry that has no container id or whose device is auto-suspended.
 * The remaining containers go to one admin API call. UpdateResult then re-reads each container's
 * state and fails entries whose state contradicts the requested setting. The results dictionary,
 * keyed by id value, is the state shared by all these steps.
 */
namespace Web.Management.MirageApi.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Web.Management.MirageApi.Faults;
    using Web.Management.MirageApi.Types;

    public class AllowNetworkOperations
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(AllowNetworkOperations));

        private readonly IAdminApi api;

        public AllowNetworkOperations(IAdminApi api)
        {
            this.api = api;
        }

        public BatchResult Do(Id[] cvdIds, bool allow)
        {
            var results = CvdBatchOperationUtil.InitOperationResults(cvdIds);

            var managementContainerInfoContainer = CvdBatchOperationUtil.GetCvdsFromId(cvdIds, this.api, 500).ToList();

            var cvdToAllowList = this.ValidateContainerInfo(managementContainerInfoContainer, results);
            // When validation leaves nothing to change, the API call and the state check are
            // skipped, and the results are returned as seeded and validated.
            if (cvdToAllowList != null && cvdToAllowList.Any())
            {
                try
                {
                    // Only containers still marked successful by ValidateContainerInfo are passed
                    // here; the failure results of the others stay as set.
                    this.api.AllowNetworkOperations(
                        managementContainerInfoContainer.Where(info => results[info.PvdId.Id].Success).Select(info => info.ContainerId).ToList(), 
                        allow);
                }
                catch (Exception e)
                {
                    // An exception here is only logged. UpdateResult still runs and fails each
                    // container whose state does not match allow, so a failed call shows up per id
                    // instead of aborting the batch.
                    this.logger.DebugFormat("failed to call AllowNetworkOperations, exception: {0}", e);
                }

                UpdateResult(managementContainerInfoContainer, results, this.api, Strings.AllowNetworkOperationsFailedErrors, allow, this.logger);
            }

            var batchResult = new BatchResult { results = new OperationResult[cvdIds.Length] };
            for (var i = 0; i < cvdIds.Length; i++)
            {
                // Keeps the caller's order: slot i holds the entry keyed by cvdIds[i].IdValue, so
                // two equal ids would share one result object.
                batchResult.results[i] = results[cvdIds[i].IdValue];
            }

            return batchResult;
        }

        /// <summary>
        /// Returns the ids still marked successful after both checks, or null for a null or empty
        /// input. It writes failures into results as a side effect, which Do relies on when it
        /// filters the API call.
        /// </summary>
        private IList<PvdId> ValidateContainerInfo(IList<ManagementCvdInfo> cvdInfos, Dictionary<long, OperationResult> results)
        {
            if (cvdInfos == null || cvdInfos.Count == 0)
            {
                return null;
            }

            var cvdIds = cvdInfos.Select(c => c.PvdId).ToList();

            // Every entry must start as successful, because the checks below only ever set Success
            // to false.
            CvdBatchOperationUtil.SetOperationResultsAsSuccess(cvdIds, results);

            foreach (ManagementCvdInfo info in cvdInfos)
            {
                if (info.ContainerId == null || info.ContainerId.Id == 0)
                {
                    var pvdId = info.PvdId.Id;
                    var failError = string.Format(Strings.DeviceNotExist, pvdId);
                    results[pvdId].Fault = new MethodFault(failError);
                    results[pvdId].Result = pvdId;
                    results[pvdId].Success = false;
                }
            }

            // Only entries that passed the container-id check are looked up, so this second check
            // never receives a null or zero container id.
            var containerInfos = DeviceOperationUtil.GetDevices(
                cvdInfos.Where(p => results[p.PvdId.Id].Success).Select(p => p.ContainerId).ToList(), this.api, this.logger);

            if (containerInfos != null)
            {
                foreach (ContainerInfo containerInfo in containerInfos)
                {
                    // Records without a positive id are skipped rather than failed, because they
                    // cannot be mapped back to an entry in results.
                    if (containerInfo == null || containerInfo.PvdId == null || containerInfo.PvdId.Id <= 0)
                    {
                        continue;
                    }

                    var pvdId = containerInfo.PvdId.Id;
                    if (containerInfo.IsAutoSuspended())
                    {
                        var failError = string.Format(Strings.CvdAutoSuspended, pvdId);
                        results[pvdId].Fault = new MethodFault(failError);
                        results[pvdId].Result = pvdId;
                        results[pvdId].Success = false;
                    }
                }
            }

            return cvdInfos.Where(p => results[p.PvdId.Id].Success).Select(c => c.PvdId).ToList();
        }

        /// <summary>
        /// Only ever sets Success to false, so entries that already failed stay failed. For allow
        /// false, a state that casts to the default ContainerMode (numeric zero) is a failure. For
        /// allow true, any other state is. failError is a format string that receives the id.
        /// </summary>
        public static void UpdateResult(IList<ManagementCvdInfo> cvdInfos, IDictionary<long, OperationResult> results, IAdminApi api, string failError, bool allow, ILogger logger)
        {
            // GetContainerInfo is called once per entry, including entries that validation already
            // marked as failed.
            IList<ContainerInfo> containerInfos = cvdInfos.Select(info => api.GetContainerInfo(info.ContainerId)).ToList();

            foreach (ContainerInfo containerInfo in containerInfos)
            {
                var pvdId = containerInfo.PvdId.Id;
                var result = results[pvdId];
                logger.DebugFormat("Updated cvd {0} state:{1}", pvdId, containerInfo.State);
                if ((!allow && (ContainerMode)containerInfo.State == default(ContainerMode))
                    || (allow && (ContainerMode)containerInfo.State != default(ContainerMode)))
                {
                    result.Success = false;
                    result.Result = pvdId;
                    var err = string.Format(failError, pvdId);
                    result.Fault = new MethodFault(err);
                }
            }
        }
    }
}
