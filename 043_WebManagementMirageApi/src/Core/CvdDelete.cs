using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Management.MirageApi.Types;

namespace Web.Management.MirageApi.Core
{
    public class CvdDelete
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CvdDelete));
        private readonly IAdminApi api;

        public CvdDelete(IAdminApi adminApi)
        {
            this.api = adminApi;
        }

        /// <summary>
        /// Removes the CVDs the server knows, archived ones included; reference CVDs go through
        /// their own call. Returns one result per requested id, in request order.
        /// </summary>
        public BatchResult DoDelete(Id[] cvdIds)
        {
            var results = CvdBatchOperationUtil.InitOperationResults(cvdIds);
            var cvds = BatchOperationUtil.GetEntitiesFromId(cvdIds, api.NextAllPvds, ElementProperties.CVD_ID, logger)
                .Where(cvd => cvd != null && cvd.PvdId != null && results.ContainsKey(cvd.PvdId.Id)).ToList();

            Remove(cvds.Where(cvd => !cvd.Reference).Select(cvd => cvd.PvdId).ToList(), api.RemovePvds, results);
            Remove(cvds.Where(cvd => cvd.Reference).Select(cvd => cvd.PvdId).ToList(), api.RemoveReferencePvds, results);

            return new BatchResult { results = cvdIds.Select(id => results[id.IdValue]).ToArray() };
        }

        private static void Remove(IList<PvdId> cvdIds, Func<IList<PvdId>, IList<TaskInfo>> remove, Dictionary<long, OperationResult> results)
        {
            if (!cvdIds.Any())
            {
                return;
            }
            try
            {
                remove(cvdIds);
                CvdBatchOperationUtil.SetOperationResultsAsSuccess(cvdIds, results);
            }
            catch (Exception e)
            {
                logger.DebugFormat("failed to call {0}, error: {1}", remove.Method.Name, e.Message);
                CvdBatchOperationUtil.SetOperationResults(cvdIds, false, results, Strings.FailedRemoveCvd);
            }
        }
    }
}
