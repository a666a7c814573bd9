using System;
using System.Linq;
using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;
using Web.Management.MirageApi.Faults;
using Web.Management.MirageApi.Types;

namespace Web.Management.MirageApi.Core
{
    public class CvdSync
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CvdSync));
        private readonly IAdminApi api;

        public CvdSync(IAdminApi adminApi)
        {
            this.api = adminApi;
        }

        /// <summary>
        /// Asks the device of each CVD to upload its changes now. Returns one result per
        /// requested id, in request order.
        /// </summary>
        public BatchResult DoSync(Id[] cvdIds)
        {
            var results = CvdBatchOperationUtil.InitOperationResults(cvdIds);
            foreach (var cvd in CvdBatchOperationUtil.GetCvdsFromId(cvdIds, api))
            {
                if (cvd == null || cvd.PvdId == null || !results.ContainsKey(cvd.PvdId.Id))
                {
                    continue;
                }
                var result = results[cvd.PvdId.Id];
                if (cvd.ContainerId == null || cvd.ContainerId.Id == 0)
                {
                    result.Fault = new MethodFault(string.Format(Strings.DeviceNotExist, cvd.PvdId.Id));
                    continue;
                }
                try
                {
                    if (cvd.Reference)
                    {
                        api.ForceUploadReference(cvd.ContainerId);
                    }
                    else
                    {
                        api.ForceUpload(cvd.ContainerId);
                    }
                    result.Success = true;
                    result.Fault = null;
                }
                catch (Exception e)
                {
                    logger.DebugFormat("failed to sync cvd {0}, error: {1}", cvd.PvdId.Id, e.Message);
                    result.Fault = new MethodFault(string.Format(Strings.FailedSyncCvd, cvd.PvdId.Id));
                }
            }

            return new BatchResult { results = cvdIds.Select(id => results[id.IdValue]).ToArray() };
        }
    }
}
