using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Management.MirageApi.Faults;
using Web.Management.MirageApi.Types;

namespace Web.Management.MirageApi.Core
{
    public class CvdEnforceAllLayers
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CvdEnforceAllLayers));
        private readonly IAdminApi api;

        public CvdEnforceAllLayers(IAdminApi adminApi)
        {
            this.api = adminApi;
        }

        /// <summary>
        /// Enforces the assigned layers on the CVDs that can take it and that the server's
        /// validation lets through; cleanUserData also removes user data. Returns one result per
        /// requested id, in request order.
        /// </summary>
        public BatchResult Enforce(Id[] cvdIds, bool cleanUserData, bool ignoreWarnings)
        {
            var results = CvdBatchOperationUtil.InitOperationResults(cvdIds);
            var candidates = new List<PvdId>();
            foreach (var cvd in CvdBatchOperationUtil.GetCvdsFromId(cvdIds, api))
            {
                if (cvd == null || cvd.PvdId == null || !results.ContainsKey(cvd.PvdId.Id))
                {
                    continue;
                }
                var error = cvd.ContainerId == null ? Strings.CannotEnforceLayerOnArchivedCVD
                    : cvd.Reference ? Strings.CannotEnforceLayerOnReferenceCVD
                    : cvd.ActualBaseImageIdentifier == null ? Strings.CannotEnforceLayerOnCVDWithoutBaseLayer
                    : cvd.PendingBaseImageIdentifier != null || cvd.PendingLayerIdentifier != null ? Strings.CannotEnforceLayerOnCVDWithPendingLayer
                    : null;
                if (error != null)
                {
                    results[cvd.PvdId.Id].Fault = new MethodFault(string.Format(error, cvd.PvdId.Id));
                    continue;
                }
                candidates.Add(cvd.PvdId);
            }
            if (candidates.Any())
            {
                var validated = Validate(candidates, ignoreWarnings, results);
                if (validated.Any())
                {
                    TaskInfo task = null;
                    try
                    {
                        task = api.EnforceAllLayers(validated, new List<PvdId>(), cleanUserData);
                    }
                    catch (Exception e)
                    {
                        logger.DebugFormat("failed to call EnforceAllLayers, error: {0}", e.Message);
                        CvdBatchOperationUtil.SetOperationResults(validated, false, results, Strings.AllLayersEnforceFailedErrors);
                    }
                    if (task != null)
                    {
                        CvdBatchOperationUtil.UpdateResultAccordingTaskAssignments(task, validated.Select(id => id.Id), results, api, logger,
                            Strings.AllLayersEnforceFailedErrors);
                    }
                }
            }

            return new BatchResult { results = cvdIds.Select(id => results[id.IdValue]).ToArray() };
        }

        /// <summary>
        /// CVDs the validation does not report on pass; a failed validation call is rethrown.
        /// </summary>
        private IList<PvdId> Validate(IList<PvdId> cvdIds, bool ignoreWarnings, Dictionary<long, OperationResult> results)
        {
            CvdBatchOperationUtil.SetOperationResultsAsSuccess(cvdIds, results);
            try
            {
                foreach (var validation in api.ValidateBiEnforcement(cvdIds) ?? new List<AssignmentCompatibilityValidationResult>())
                {
                    results[validation.ElementId] = TypesConverter.ParseValidateMigrationResult(validation, ignoreWarnings);
                }
            }
            catch (Exception e)
            {
                logger.DebugFormat("failed to call ValidateBiEnforcement, error: {0}", e.Message);
                throw;
            }
            return cvdIds.Where(id => results[id.Id].Success).ToList();
        }
    }
}
