/*
 * Applies download-only layer assignments in a batch and builds the query filter that selects
 * them. ApplyDownloadOnly seeds one result per requested id through BatchOperationUtil and
 * resolves the ids with GetAssignmentsFromId. It then sends the distinct ids to the admin API in a
 * single call and marks them successful only if that call returns at least one task.
 * GetAssignmentFilters combines the fixed type list with a not-obsolete condition and, when asked,
 * a status condition.
 */
namespace Web.Management.MirageApi.Core
{
    using System.Collections.Generic;
    using System.Linq;
    using Ralsalia.Common;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Web.Management.MirageApi.Types;

    public partial class AssignmentApply
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AssignmentApply));

        private readonly IAdminApi api;

        /// <summary>
        /// Assignment type codes used by GetAssignmentFilters; a match on any one of them
        /// qualifies.
        /// </summary>
        private readonly int[] downloadOnlyAssignmentTypes = new[]
                                                     {
                                                         22, 
                                                         26, 
                                                         21, 
                                                         86, 
                                                         85, 
                                                         53, 
                                                         54, 
                                                     };

        public AssignmentApply(IAdminApi adminApi)
        {
            this.api = adminApi;
        }

        public BatchResult ApplyDownloadOnly(Id[] assignmentIds, bool onlyCompleted)
        {
            var operationResults = BatchOperationUtil.InitOperationResults(
                assignmentIds, "assignmentIds", Strings.AssignmentIdCannotNull, Strings.DupAssignmentId, Strings.AssignmentNotExist);

            IList<AssignmentInfo> assignmentInfos = this.GetAssignmentsFromId(assignmentIds, onlyCompleted);
            // If no assignment resolves, the admin API is not called and the seeded results are
            // returned unchanged.
            if (!assignmentInfos.Any())
            {
                return ToBatchResult(assignmentIds, operationResults);
            }

            // Only the ids GetAssignmentsFromId returned are sent and later marked successful.
            var assignmentIdsToApply = assignmentInfos.Select(a => a.Id).Distinct().ToList();
            IList<TaskInfo> taskInfos = this.api.ApplyLayerDownloadAssignment(assignmentIdsToApply, onlyCompleted);
            logger.DebugFormat("ApplyLayerDownloadAssignment receives response from management server");
            // A null or empty task list leaves every result as seeded. A non-empty list marks all
            // sent ids successful and clears their faults, without matching individual tasks to
            // ids.
            if (taskInfos != null && taskInfos.Any())
            {
                foreach (long id in assignmentIdsToApply)
                {
                    operationResults[id].Success = true;
                    operationResults[id].Fault = null;
                }
            }

            return ToBatchResult(assignmentIds, operationResults);
        }

        /// <summary>
        /// Slot i holds the result keyed by assignmentIds[i].IdValue, so the output follows the
        /// caller's order.
        /// </summary>
        private static BatchResult ToBatchResult(Id[] assignmentIds, Dictionary<long, OperationResult> operationResults)
        {
            var batchResult = new BatchResult { results = new OperationResult[assignmentIds.Length] };
            for (var i = 0; i < assignmentIds.Length; i++)
            {
                batchResult.results[i] = operationResults[assignmentIds[i].IdValue];
            }

            return batchResult;
        }

        /// <summary>
        /// Builds (type equals any listed code) AND not obsolete, adding status equal to 3 when
        /// onlyCompleted is true. For example, onlyCompleted false yields only the first two
        /// conditions joined by And.
        /// </summary>
        public FilterExpression GetAssignmentFilters(bool onlyCompleted)
        {
            var commonFilters = FilterExpressions.Or(
                this.downloadOnlyAssignmentTypes.Select(
                    v => new FilterDescription(
                        ElementProperties.ASSIGNMENT_TYPE, QueryFilterOperator.Eq, v))
                .ToArray());
            var notDeletedFilter = FilterExpressions.Single(
                new FilterDescription(ElementProperties.ASSIGNMENT_OBSOLETE, QueryFilterOperator.Eq, false));
            var successfulFilter = FilterExpressions.Single(
                new FilterDescription(ElementProperties.ASSIGNMENT_STATUS, QueryFilterOperator.Eq, 3));
            return onlyCompleted
                       ? FilterExpressions.And(commonFilters, notDeletedFilter, successfulFilter)
                       : FilterExpressions.And(commonFilters, notDeletedFilter);
        }
    }
}
