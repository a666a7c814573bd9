namespace Web.Management.MirageApi.Core
{
    using System.Collections.Generic;
    using System.Linq;
    using Ralsalia.Common;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Types;
    using AssignmentType = Ralsalia.Common.SerializedObjects.AssignmentType;

    public partial class Migration
    {
        /// <summary>
        /// One successful result for each target CVD the server knows; targets it does not know
        /// are dropped from the migration and keep no result.
        /// </summary>
        private IDictionary<long, OperationResult> CheckMigrationTargets()
        {
            var results = new Dictionary<long, OperationResult>();
            var ids = migrationPairs.Select(p => new Id { IdValue = p.PvdId.Id }).ToList();
            foreach (var cvd in CvdBatchOperationUtil.GetCvdsFromId(ids, api))
            {
                if (cvd != null && cvd.PvdId != null)
                {
                    results[cvd.PvdId.Id] = new OperationResult { Success = true, Result = cvd.PvdId.Id };
                }
            }

            migrationPairs = migrationPairs.Where(p => results.ContainsKey(p.PvdId.Id)).ToList();
            return results;
        }

        /// <summary>
        /// The live download-only migration assignments of the given CVDs.
        /// </summary>
        private IList<AssignmentInfo> GetAssignments(Id[] cvdIds)
        {
            var cvds = FilterExpressions.Single(new FilterDescription(ElementProperties.ASSIGNMENT_CVD_ID, QueryFilterOperator.In,
                cvdIds.Select(id => (object)id.IdValue).ToArray()));
            var migrationTypes = FilterExpressions.Or(
                new FilterDescription(ElementProperties.ASSIGNMENT_TYPE, QueryFilterOperator.Eq, (int)AssignmentType.MigrationBaseLayerDownloadOnly),
                new FilterDescription(ElementProperties.ASSIGNMENT_TYPE, QueryFilterOperator.Eq, (int)AssignmentType.MigrationAppLayerDownloadOnly));
            var notDeleted = FilterExpressions.Single(new FilterDescription(ElementProperties.ASSIGNMENT_OBSOLETE, QueryFilterOperator.Eq, false));
            bool more;
            return QueryUtil.BringPages(api.NextAssignments, FilterExpressions.And(cvds, migrationTypes, notDeleted), out more).ToList();
        }
    }
}
