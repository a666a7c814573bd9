namespace Web.Management.MirageApi.Core
{
    using System.Collections.Generic;
    using System.Linq;
    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;
    using Web.Management.MirageApi.Types;

    public partial class AssignmentApply
    {
        /// <summary>
        /// The requested assignments that match GetAssignmentFilters: download-only, not deleted
        /// and, with onlyCompleted, done.
        /// </summary>
        private IList<AssignmentInfo> GetAssignmentsFromId(Id[] assignmentIds, bool onlyCompleted)
        {
            return BatchOperationUtil.GetEntitiesFromId(assignmentIds, this.api.NextAssignments, ElementProperties.ASSIGNMENT_ID,
                logger, this.GetAssignmentFilters(onlyCompleted)).ToList();
        }
    }
}
