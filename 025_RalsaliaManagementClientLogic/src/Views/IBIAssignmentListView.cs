/*
 * View contract for the BI assignment list over AssignmentInfo rows. It holds per-status counter
 * filters and a history toggle. It raises events for counter selection, cancelling and applying
 * assignments, and going to a CVD by PvdId.
 */
namespace Ralsalia.Management.ClientLogic.Views {
  #region Namespace Imports

    using System;
    using System.Collections.Generic;

    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Common.Filter;
    using global::Management.ClientCommon.Views;
    using Ralsalia.Management.Common;
    using global::Management.ClientCommon;
  #endregion

    public interface IBIAssignmentListView:ITreeNodeListView<AssignmentInfo> {
        /// <summary>
        /// Receives ten query results, a total plus nine status buckets, to fill the counters. All
        /// ten share one type, so the argument order is the only thing that ties each result to its
        /// counter.
        /// </summary>
        void AddCounterFilters(IQueryPage<AssignmentInfo> totalResult, IQueryPage<AssignmentInfo> blockedResult, IQueryPage<AssignmentInfo> pendingBiCopyResult, IQueryPage<AssignmentInfo> pendingResult, IQueryPage<AssignmentInfo> cancelledResult, IQueryPage<AssignmentInfo> throttledResult, IQueryPage<AssignmentInfo> downloadingResult, IQueryPage<AssignmentInfo> committingResult, IQueryPage<AssignmentInfo> rejectedResult, IQueryPage<AssignmentInfo> doneResult);
        
        bool ShowingHistory { get; set; }
        event Action<bool> ShowHistoryClick;

        event Action<AssignmentStatus> OnCounterFilterClick;
        void FireCounterFilterSelectionChanged(AssignmentStatus assignmentStatus);

        event Action<IList<AssignmentInfo>> OnCancelAssignments;

        event Action<IList<AssignmentInfo>> OnApplyAssignments;
        bool ShowConfirmApplyMigrationRegularMessage();
        /// <summary>
        /// Returns a nullable bool, so callers must handle three outcomes: true, false and null.
        /// </summary>
        bool? ShowConfirmApplyMigartionWarningMessage(IList<AssignmentInfo> assignments);

        event Action<PvdId> OnGoToCvdAction;
    }
}
