/*
 * Restarts a batch of containers named by CVD ids and reports one outcome per id. Do creates a
 * result entry per id, looks up the CVD infos, and has ValidateContainerInfo mark them successful
 * and fail the ones without a container. Only the ids that pass are sent in a single
 * RestartContainers call. All steps share the results dictionary, keyed by numeric id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Management.MirageApi.Core;
using Web.Management.MirageApi.Faults;
using Web.Management.MirageApi.Types;

namespace Web.Management.MirageApi.Porting.Methods
{
    [Doc(@"RestartContainers")]
    ///<exclude/>
    public class RestartContainers
    {
        private readonly IAdminApi api;
        private readonly ILogger logger = LogFactory.GetLogger(typeof(RestartContainers));

        public RestartContainers(IAdminApi api)
        {
            this.api = api;
        }

        [Doc(@"Do")]
        public BatchResult Do(Id[] cvdIds)
        {
            var results = CvdBatchOperationUtil.InitOperationResults(cvdIds);
            // The dictionary is indexed below by both PvdId.Id and IdValue, so an id must give the
            // same number both ways.
            IList<ManagementCvdInfo> cvdInfos = CvdBatchOperationUtil.GetCvdsFromId(cvdIds, api, 500).ToList();
            IList<PvdId> pvdIds = ValidateContainerInfo(cvdInfos, results);

            // ValidateContainerInfo returns null when no CVD infos were found, so the API call is
            // skipped.
            if (pvdIds != null && pvdIds.Any())
            {
                try
                {
                    api.RestartContainers(cvdInfos.Where(info => results[info.PvdId.Id].Success).Select((info => info.ContainerId)).ToList());
                }
                catch (Exception e)
                {
                    logger.DebugFormat("failed to call RestartContainers, exception: {0}", e);
                    // The batch call gives no per-container outcome, so one exception marks every
                    // validated id as failed with its message.
                    foreach (var pvdId in pvdIds)
                    {
                        results[pvdId.Id].Success = false;
                        results[pvdId.Id].Result = pvdId.Id;
                        results[pvdId.Id].Fault = new MethodFault(e.Message);
                    }
                }
            }

            // Builds the output in the order of the input ids, one entry per id.
            BatchResult result = new BatchResult { results = new OperationResult[cvdIds.Length] };
            for (int i = 0; i < cvdIds.Length; i++)
            {
                result.results[i] = results[cvdIds[i].IdValue];
            }

            return result;
        }

        /// <summary>
        /// Checks a container twice: first the ContainerId stored on each CVD info, then the
        /// ContainerId of each device fetched for the survivors. It returns the PvdIds still marked
        /// successful.
        /// </summary>
        private IList<PvdId> ValidateContainerInfo(IList<ManagementCvdInfo> cvdInfos, Dictionary<long, OperationResult> results)
        {
            if (cvdInfos == null || cvdInfos.Count == 0)
            {
                return null;
            }

            IList<PvdId> pvdIds = cvdInfos.Select((c => c.PvdId)).ToList();
            // Every found CVD starts as a success, so the checks below only need to record
            // failures.
            CvdBatchOperationUtil.SetOperationResultsAsSuccess(pvdIds, results);

            foreach (var cvdInfo in cvdInfos)
            {
                ValidateDeviceIsExisting(cvdInfo.ContainerId, cvdInfo.PvdId.Id, results);
            }

            // Only containers that passed the first check are fetched. A null result skips the
            // second check.
            IEnumerable<ContainerInfo> containerInfos = DeviceOperationUtil.GetDevices(cvdInfos.Where(p => results[p.PvdId.Id].Success).Select((p => p.ContainerId)).ToList(), api, logger);
            if (containerInfos != null)
            {
                foreach (var containerInfo in containerInfos)
                {
                    ValidateDeviceIsExisting(containerInfo.ContainerId, containerInfo.PvdId.Id, results);
                }
            }

            return cvdInfos.Where(p => results[p.PvdId.Id].Success).Select(c => c.PvdId).ToList();
        }

        private void ValidateDeviceIsExisting(ContainerId containerId, long cvdId, Dictionary<long, OperationResult> results)
        {
            // A null ContainerId, or one with Id 0, counts as no device.
            if (containerId == null || containerId.Id == 0)
            {
                string errorMessage = string.Format(Strings.DeviceNotExist, cvdId);
                results[cvdId].Fault = new MethodFault(errorMessage);
                results[cvdId].Result = cvdId;
                results[cvdId].Success = false;
            }
        }
    }
}
