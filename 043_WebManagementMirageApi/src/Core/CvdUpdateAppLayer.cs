/*
 * Applies app layer additions and removals to a batch of devices and returns one result per
 * requested id. DoUpdate builds a results dictionary keyed by numeric id value and resolves both
 * layer lists. It then asks the admin API to validate the assignment and sends only the devices
 * that passed to ProcessCvds. ProcessCvds splits them into reference and non-reference groups and
 * runs one update call per non-empty group through RealProcessCvds. Validation writes the shared
 * dictionary first, then the update step overwrites entries for the devices it handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Management.MirageApi.Types;

namespace Web.Management.MirageApi.Core
{
    public class CvdUpdateAppLayer
    {

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CvdUpdateAppLayer));

        private readonly IAdminApi api;

        public CvdUpdateAppLayer(IAdminApi adminApi)
        {
            this.api = adminApi;
        }

        public BatchResult DoUpdate(Id[] cvdIds, ImageId[] addAppLayers, ImageId[] removeAppLayers, bool ignoreWarnings, bool downloadOnly)
        {
            var results = CvdBatchOperationUtil.InitOperationResults(cvdIds);
            var addLayers = CvdBatchOperationUtil.GetAppLayerImageIdentifiers(this.api, addAppLayers, logger);
            var removeLayers = CvdBatchOperationUtil.GetAppLayerImageIdentifiers(this.api, removeAppLayers, logger);

            // With nothing resolved to add and an empty remove array there is no work, so the call
            // fails as an argument error naming addAppLayers.
            if(!addLayers.Any() && !removeAppLayers.Any())
            {
                throw new ArgumentException(Strings.IdAndVersion, "addAppLayers");
            }

            var cvds = CvdBatchOperationUtil.GetCvdsFromId(cvdIds, this.api).ToList();

            // Devices rejected here keep their validation result in the dictionary and never reach
            // the update calls.
            var validatedCvds = this.ValidateLayersAssignment(cvds, addLayers, removeLayers, ignoreWarnings, downloadOnly, results);

            // When every device failed validation, no update call is made and the validation
            // results are returned as they are.
            if(validatedCvds.Any())
            {
                this.ProcessCvds(validatedCvds, addLayers, removeLayers, downloadOnly, results);
            }

            // The output follows the order of cvdIds, so a repeated id gets the same dictionary
            // entry at each of its positions.
            var ret = new BatchResult() { results = new OperationResult[cvdIds.Length] };
            for(int i = 0; i < cvdIds.Length; ++i)
            {
                ret.results[i] = results[cvdIds[i].IdValue];
            }

            return ret;
        }

        /// <summary>
        /// Splitting on the Reference flag lets each group use its own API call: non-reference
        /// devices go to UpdateAppLayers with downloadOnly, and reference devices go to
        /// UpdateAppLayersToReference.
        /// </summary>
        private void ProcessCvds(IList<ManagementCvdInfo> cvdInfos, IList<ImageIdentifier> addAppLayers, IList<ImageIdentifier> removeAppLayers, bool downloadOnly, Dictionary<long, OperationResult> results)
        {
            var wholeCvdIds = new List<PvdId>();
            var referenceCvdIds = new List<PvdId>();
            foreach(var info in cvdInfos)
            {
                if(info.Reference)
                {
                    referenceCvdIds.Add(info.PvdId);
                }
                else
                {
                    wholeCvdIds.Add(info.PvdId);
                }
            }

            this.RealProcessCvds(wholeCvdIds, 
                addAppLayers, 
                removeAppLayers, 
                (cvds, addLayers, removeLayers) => {return api.UpdateAppLayers(cvds, null, addLayers, removeLayers, downloadOnly); }, 
                results);


            this.RealProcessCvds(referenceCvdIds,
                addAppLayers,
                removeAppLayers,
                (cvds, addLayers, removeLayers) => { return api.UpdateAppLayersToReference(cvds, null, addAppLayers, removeAppLayers); },
                results);

        }

        /// <summary>
        /// Runs one update call for a group and records its outcome per device. An empty group
        /// makes no call. If the call throws, every id in the group is marked failed. If it returns
        /// a task, the per-device outcomes come from the task's assignments.
        /// </summary>
        private void RealProcessCvds(IList<PvdId> cvdIds, IList<ImageIdentifier> addImageIds, IList<ImageIdentifier> removeImageIds, Func<IList<PvdId>, IList<ImageIdentifier>, IList<ImageIdentifier>, TaskInfo> updateAppLayers, IDictionary<long, OperationResult> cvdOperationResults)
        {
            if(!cvdIds.Any())
            {
                return;
            }

            TaskInfo t = null;
            try
            {
                logger.TraceFormat("Before calling {0}", updateAppLayers.Method.Name);
                t = updateAppLayers(cvdIds, addImageIds, removeImageIds);
                logger.TraceFormat("After calling {0}", updateAppLayers.Method.Name);
            }
            catch(Exception e)
            {
                // A failed call leaves t null and marks every device of this group as failed.
                logger.DebugFormat("failed to call {0}, error: {1}", updateAppLayers.Method.Name, e.Message);
                CvdBatchOperationUtil.SetOperationResults(cvdIds, false, cvdOperationResults, Strings.AppLayerAssignFailedErrors);
            }
            
            // The task mapping works on plain Id values, not on PvdId objects.
            var cvdIdsArray = cvdIds.Select(c => c.Id).ToArray();

            if (t != null)
            {
                CvdBatchOperationUtil.UpdateResultAccordingTaskAssignments(t, cvdIdsArray, cvdOperationResults, api, logger, Strings.AppLayerAssignFailedErrors);
            }
        }



        /// <summary>
        /// Returns the subset of cvdInfos whose result is still successful after validation. A null
        /// or empty input is returned unchanged with no API call. A failing API call is logged and
        /// rethrown, so the whole batch aborts before any update.
        /// </summary>
        private IList<ManagementCvdInfo> ValidateLayersAssignment(IList<ManagementCvdInfo> cvdInfos, IList<ImageIdentifier> addAppLayers, IList<ImageIdentifier> removeAppLayers, bool ignoreWarnings, bool downloadOnly, Dictionary<long, OperationResult> cvdOperationResults)
        {
            if(cvdInfos == null || cvdInfos.Count == 0)
            {
                return cvdInfos;
            }
            var pvds = cvdInfos.Select(c => c.PvdId).ToList();

            IList<AssignmentCompatibilityValidationResult> assignCompatResults = null;

            // Marking every device successful first means a device missing from the validation
            // results still counts as passed.
            CvdBatchOperationUtil.SetOperationResultsAsSuccess(pvds, cvdOperationResults);

            try
            {
                logger.TraceFormat("Before calling ValidateLayersAssignment to validate {0} assignments", pvds.Count);
                assignCompatResults = api.ValidateLayersAssignment(pvds, (ImageIdentifier)null, addAppLayers, removeAppLayers, downloadOnly);
                logger.TraceFormat("After calling ValidateLayersAssignment to validate {0} assignments", pvds.Count);
            }
            catch(Exception e)
            {
                logger.DebugFormat("Failed to call ValidateLayersAssignment, error {0}", e.Message);
                throw;
            }

            if(assignCompatResults != null)
            {
                foreach(var res in assignCompatResults)
                {
                    logger.DebugFormat("validation result is {0}", res.Description);
                    // Each result replaces the entry for its ElementId, and ignoreWarnings decides
                    // whether warnings still count as success.
                    cvdOperationResults[res.ElementId] = TypesConverter.ParseValidateMigrationResult(res, ignoreWarnings);
                }
            }

            // The lookup uses PvdId.Id, the same numeric key the results were stored under.
            return cvdInfos.Where(p => cvdOperationResults[p.PvdId.Id].Success).ToList();
        }
    }
    
}
