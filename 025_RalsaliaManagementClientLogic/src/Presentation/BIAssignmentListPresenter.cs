/*
 * Drives a paged list of assignments, adding status filtering, an option to hide obsolete
 * assignments, per-status counters, and cancel, apply and go-to-CVD commands. The constructor
 * wires the view's events, and Close unwires the same events. Every filter change ends in
 * RebuildView, which reloads the list and then starts a background refresh of ten counter queries.
 * A ticket from the latest refresh decides whether a finished refresh may update the view. When
 * the view is shown, it may first consume a one-shot navigation request (a CVD, task or base
 * image) that the snapin stores. That request narrows the list before the first rebuild.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Views;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class BIAssignmentListPresenter : SimpleListPresenter<AssignmentInfo>, IBIAssignmentListPresenter
    {
        /// <summary>
        /// Status clause chosen through a counter filter; null means no status restriction, which
        /// is the Total case.
        /// </summary>
        private FilterExpression AssignmentStatusFilter { get; set; }
        private readonly IPagingModel<AssignmentInfo> pagingModel;
        private readonly IBIAssignmentListView assignmentListView;
        /// <summary>
        /// Ticket of the most recent counter refresh; a completion whose own ticket differs is
        /// discarded.
        /// </summary>
        private int latestCountersQueryTicket = 0;
        private readonly IManagementApi api;
        /// <summary>
        /// When false, UpdateShowOnlyCurrentFilter adds an obsolete == false clause to every filter
        /// this presenter builds.
        /// </summary>
        private bool showingHistory;

        private readonly Random random;

        public BIAssignmentListPresenter(IBIAssignmentListView view, IPagingModel<AssignmentInfo> pagingModel, Timer timer)
            : base(view, pagingModel, timer)
        {
            // Used only to draw counter-refresh tickets.
            this.random = new Random(DateTime.Now.Millisecond);

            this.assignmentListView = view;
            this.pagingModel = pagingModel;
            this.assignmentListView.Show += AddFilter;
            this.assignmentListView.ShowHistoryClick += this.SetOnlyCurrentAndRebuildView;
            this.assignmentListView.OnCounterFilterClick += SetStatusFilter;
            this.assignmentListView.OnCancelAssignments += CancelAssignments;
            this.assignmentListView.OnApplyAssignments += ApplyAssignments;
            this.assignmentListView.OnGoToCvdAction += GoToCvd;

            // The API handle is fetched once for this view's server IP and reused by all queries
            // and commands.
            this.api = view.ViewEnvironment.Snapin.ManagementApi(view.ViewEnvironment.ServerIP);
            // At construction the status filter is null and showingHistory is false, so the
            // initial filter is only the obsolete == false clause.
            this.ApplicationFilter = UpdateShowOnlyCurrentFilter(this.AssignmentStatusFilter, this.showingHistory);
        }

        public override void Close()
        {
            // Each handler wired in the constructor is removed here before the base class closes.
            assignmentListView.Show -= AddFilter;
            assignmentListView.ShowHistoryClick -= this.SetOnlyCurrentAndRebuildView;
            this.assignmentListView.OnCounterFilterClick -= SetStatusFilter;
            this.assignmentListView.OnCancelAssignments -= CancelAssignments;
            this.assignmentListView.OnApplyAssignments -= ApplyAssignments;
            this.assignmentListView.OnGoToCvdAction -= GoToCvd;
            base.Close();
        }

        public override void RebuildView()
        {
            base.RebuildView();
            // Every rebuild also refreshes the counters, including rebuilds after cancel, apply
            // and filter changes.
            RebuildCounterFilters();
        }

        public void Refresh()
        {
            RebuildView();
        }

        public void SetStatusFilter(AssignmentStatus status)
        {
            // Total is the "all statuses" choice and clears the status clause instead of filtering
            // on its numeric value.
            if (status != AssignmentStatus.Total)
            {
                AssignmentStatusFilter = FilterExpressions.And(new FilterDescription(ElementProperties.ASSIGNMENT_STATUS, QueryFilterOperator.Eq, (int)status));
                this.ApplicationFilter = AssignmentStatusFilter;
            }
            else
            {
                AssignmentStatusFilter = null;
                this.ApplicationFilter = null;
            }

            // The final filter always passes through the history rule: Blocked with history hidden
            // gives And(obsolete == false, And(status == Blocked)).
            this.ApplicationFilter = UpdateShowOnlyCurrentFilter(AssignmentStatusFilter, showingHistory);
            RebuildView();
        }

        private void SetOnlyCurrentAndRebuildView(bool showHistory)
        {
            this.showingHistory = showHistory;
            this.ApplicationFilter = UpdateShowOnlyCurrentFilter(this.AssignmentStatusFilter, showHistory);
            RebuildView();
        }

        /// <summary>
        /// When history is hidden, the obsolete == false clause becomes the top-level condition and
        /// any given filter is nested beneath it; with a null filter, the clause stands alone. When
        /// history is shown, the filter is returned unchanged, and it may be null.
        /// </summary>
        private static FilterExpression UpdateShowOnlyCurrentFilter(FilterExpression filter, bool showHistory)
        {
            FilterExpression relatedFilter;
            if (showHistory == false)
            {
                relatedFilter = filter == null ? FilterExpressions.And(new FilterDescription(ElementProperties.ASSIGNMENT_OBSOLETE, QueryFilterOperator.Eq, false)) :
                        FilterExpressions.And(new List<FilterDescription> { new FilterDescription(ElementProperties.ASSIGNMENT_OBSOLETE, QueryFilterOperator.Eq, false) },
                                        new List<FilterExpression> { filter });
            }
            else
            {
                relatedFilter = filter;
            }

            return relatedFilter;
        }

        /// <summary>
        /// Runs when the view is shown. The stored request args are checked in a fixed order: CVD,
        /// then task, then base image, and the first match wins. A matching request is cleared so a
        /// later Show does not apply it again. ResetFilters ends in SetStatusFilter, which
        /// rebuilds, so only the no-request path calls RebuildView directly.
        /// </summary>
        private void AddFilter()
        {
            var cvdInfo =
                this.assignmentListView.ViewEnvironment.Snapin.GetViewRequestArgs(
                    this.assignmentListView.ViewEnvironment.ServerIP).CvdInfo;
            // A CVD request without a PvdId is ignored and the task request is checked next.
            if (cvdInfo != null && cvdInfo.PvdId != null)
            {
                this.assignmentListView.ViewEnvironment.Snapin.GetViewRequestArgs(
                    this.assignmentListView.ViewEnvironment.ServerIP).CvdInfo = null;
                this.SetFilters(new List<FilterDescription> { new FilterDescription(ElementProperties.ASSIGNMENT_CVD_ID, QueryFilterOperator.Eq, cvdInfo.PvdId.Id) });
                // A CVD request hides obsolete assignments; a task request shows them, while a
                // base-image request leaves the current history setting as it is.
                this.SetShowingHistoryStatus(false);
                this.ResetFilters();
                return;
            }

            var taskInfo =
                this.assignmentListView.ViewEnvironment.Snapin.GetViewRequestArgs(
                    this.assignmentListView.ViewEnvironment.ServerIP).TaskInfo;
            if (taskInfo != null && taskInfo.TaskId != null)
            {
                this.assignmentListView.ViewEnvironment.Snapin.GetViewRequestArgs(
                    this.assignmentListView.ViewEnvironment.ServerIP).TaskInfo = null;
                this.SetFilters(new List<FilterDescription> { new FilterDescription(ElementProperties.ASSIGNMENT_TASK_ID, QueryFilterOperator.Eq, taskInfo.TaskId.Id) });
                this.SetShowingHistoryStatus(true);
                this.ResetFilters();
                return;
            }

            var baseIMageInfo =
                this.assignmentListView.ViewEnvironment.Snapin.GetViewRequestArgs(
                    this.assignmentListView.ViewEnvironment.ServerIP).BaseImageInfo;
            if (baseIMageInfo != null && baseIMageInfo.BiIdentifier != null)
            {
                this.assignmentListView.ViewEnvironment.Snapin.GetViewRequestArgs(
                    this.assignmentListView.ViewEnvironment.ServerIP).BaseImageInfo = null;
                // The base-image filter requires both the name and the version to match.
                this.SetFilters(new List<FilterDescription>
                                    {
                                        new FilterDescription(ElementProperties.ASSIGNMENT_BASE_IMAGE_NAME, QueryFilterOperator.Eq, baseIMageInfo.Name),
                                        new FilterDescription(ElementProperties.ASSIGNMENT_BASE_IMAGE_VERSION, QueryFilterOperator.Eq, baseIMageInfo.BiIdentifier.Version)
                                    });
                this.ResetFilters();
                return;
            }

            RebuildView();
        }

        private void SetShowingHistoryStatus(bool showHistory)
        {
            this.showingHistory = showHistory;
            this.assignmentListView.ShowingHistory = this.showingHistory;
        }

        private void ResetFilters()
        {
            // Clears any status clause (which also rebuilds) and tells the view to select the
            // Total counter so its selection matches.
            this.SetStatusFilter(AssignmentStatus.Total);
            this.assignmentListView.FireCounterFilterSelectionChanged(AssignmentStatus.Total);
        }

        private void RebuildCounterFilters()
        {
            // The ticket is stored before the queries start; a later call overwrites the field,
            // which makes the earlier completion return without touching the view.
            int latestQueryTicket = random.Next();
            this.latestCountersQueryTicket = latestQueryTicket;

            // Each counter starts as an empty page with zero counts, and the background delegate
            // replaces each one with a query result.
            IQueryPage<AssignmentInfo> totalResult = new QueryPage<AssignmentInfo>(new List<AssignmentInfo>(), 0, 0, 0, false);
            IQueryPage<AssignmentInfo> pendingBiCopyResult = new QueryPage<AssignmentInfo>(new List<AssignmentInfo>(), 0, 0, 0, false);
            IQueryPage<AssignmentInfo> pendingResult = new QueryPage<AssignmentInfo>(new List<AssignmentInfo>(), 0, 0, 0, false);
            IQueryPage<AssignmentInfo> blockedResult = new QueryPage<AssignmentInfo>(new List<AssignmentInfo>(), 0, 0, 0, false);
            IQueryPage<AssignmentInfo> cancelledResult = new QueryPage<AssignmentInfo>(new List<AssignmentInfo>(), 0, 0, 0, false);
            IQueryPage<AssignmentInfo> committingResult = new QueryPage<AssignmentInfo>(new List<AssignmentInfo>(), 0, 0, 0, false);
            IQueryPage<AssignmentInfo> doneResult = new QueryPage<AssignmentInfo>(new List<AssignmentInfo>(), 0, 0, 0, false);
            IQueryPage<AssignmentInfo> downloadingResult = new QueryPage<AssignmentInfo>(new List<AssignmentInfo>(), 0, 0, 0, false);
            IQueryPage<AssignmentInfo> rejectedResult = new QueryPage<AssignmentInfo>(new List<AssignmentInfo>(), 0, 0, 0, false);
            IQueryPage<AssignmentInfo> throttledResult = new QueryPage<AssignmentInfo>(new List<AssignmentInfo>(), 0, 0, 0, false);

            logger.TraceFormat("RebuildCounterFilters called\n{0}", Environment.StackTrace);

            // All ten queries run one after another in the first delegate; the second delegate
            // reads the captured locals and hands them to the view.
            ASyncInvoke(() =>
                            {
                                // Total adds no status clause, so this page counts all
                                // assignments under the current user filter.
                                totalResult = GetAssignmentsPage(AssignmentStatus.Total);
                                blockedResult = GetAssignmentsPage(AssignmentStatus.Blocked);
                                pendingBiCopyResult = GetAssignmentsPage(AssignmentStatus.PendingBiCopy);
                                pendingResult = GetAssignmentsPage(AssignmentStatus.Pending);
                                cancelledResult = GetAssignmentsPage(AssignmentStatus.Cancelled);
                                throttledResult = GetAssignmentsPage(AssignmentStatus.Throttled);
                                downloadingResult = GetAssignmentsPage(AssignmentStatus.Downloading);
                                committingResult = GetAssignmentsPage(AssignmentStatus.Committing);
                                rejectedResult = GetAssignmentsPage(AssignmentStatus.Rejected);
                                doneResult = GetAssignmentsPage(AssignmentStatus.Done);
                            },
                            () =>
                                {
                                    // Only show results of the latest request
                                    if (latestQueryTicket != latestCountersQueryTicket)
                                    {
                                        return;
                                    }
                                    // The argument order here differs from the order the locals
                                    // are declared in and must match the parameter order of
                                    // AddCounterFilters.
                                    assignmentListView.AddCounterFilters(totalResult,
                                                                         blockedResult,
                                                                         pendingBiCopyResult,
                                                                         pendingResult,
                                                                         cancelledResult,
                                                                         throttledResult,
                                                                         downloadingResult,
                                                                         committingResult,
                                                                         rejectedResult,
                                                                         doneResult);
                                }
                );
        }

        private IQueryPage<AssignmentInfo> GetAssignmentsPage(AssignmentStatus status)
        {
            // Fetches only the first page, using the loader's page size and the paging model's
            // quick search, sorted by CVD id ascending.
            return api.NextAssignments(new ConsolePageProperties
                {
                    ApplicationFilter = CreateStatusFilter(status),
                    QuickSearch = pagingModel.QuickSearch,
                    SortBy = ElementProperties.ASSIGNMENT_CVD_ID,
                    Order = ElementsOrder.ASCENDING,
                    PageIndex = 0,
                    PageSize = snapin.Loader.PageSize
                });
        }

        /// <summary>
        /// Counter filters start from the paging model's user filter, or an empty And, and ignore
        /// the selected status clause, so each counter counts its own status. Example: user filter
        /// U, status Done, history hidden gives And(obsolete == false, And(status == Done, U)).
        /// </summary>
        private FilterExpression CreateStatusFilter(AssignmentStatus assignmentStatus)
        {
            FilterExpression filter = FilterExpressions.And();

            if (pagingModel.UserFilter != null)
                filter = pagingModel.UserFilter.GetQueryExpression();

            FilterExpression relatedFilter;
            if (assignmentStatus == AssignmentStatus.Total)
            {
                relatedFilter = filter;
            }
            else
            {
                var statusFilterDescription = new FilterDescription(ElementProperties.ASSIGNMENT_STATUS, QueryFilterOperator.Eq, (int)assignmentStatus);

                // An empty base filter is not nested, so the result is only the status clause.
                relatedFilter = (!filter.IsEmpty()) ?
                    FilterExpressions.And(new List<FilterDescription> { statusFilterDescription },
                                          new List<FilterExpression> { filter }) :
					FilterExpressions.And(new[] { statusFilterDescription });
            }

            relatedFilter = UpdateShowOnlyCurrentFilter(relatedFilter, showingHistory);

            return relatedFilter;
        }

        private void CancelAssignments(IList<AssignmentInfo> assignments)
        {
            // Ids are gathered on the calling thread before the background call; the list is
            // rebuilt afterwards.
            IList<long> assignmentIds = GetIds(x => x.Id, assignments);
            ASyncInvoke(() =>
                            {
                                api.CancelLayerAssignments(assignmentIds);
                            },
                RebuildView);
        }

        private void ApplyAssignments(IList<AssignmentInfo> assignments)
        {
            // The loop checks every assignment: if all are Done, the regular confirmation is shown
            // and onlyCompleted is sent as false. Otherwise, for example [Done, Pending], the
            // warning dialog's answer is used.
            bool onlyCommittedApply = true;
            
            foreach (AssignmentInfo assignment in assignments)
            {
                if (assignment.Status != (int)AssignmentStatus.Done)
                {
                    onlyCommittedApply = false;
                }
            }

            if (onlyCommittedApply)
            {
                bool ret = this.assignmentListView.ShowConfirmApplyMigrationRegularMessage();

                if (!ret)
                    return;
                ASyncInvoke(() => api.ApplyMigrationAssignments(GetIds(x => x.Id, assignments), false), RebuildView);
            }
            else
            {
                bool? onlyCompleted = this.assignmentListView.ShowConfirmApplyMigartionWarningMessage(assignments);

                // A null answer from the warning dialog cancels the apply; otherwise its value is
                // passed to the API.
                if (onlyCompleted == null)
                    return;

                ASyncInvoke(() => api.ApplyMigrationAssignments(GetIds(x => x.Id, assignments), onlyCompleted.Value),
                    RebuildView);
            }
        }

        private void GoToCvd(PvdId pvdId)
        {
            // Set by the background lookup and read by the completion delegate; it stays null
            // unless exactly one CVD comes back.
            ManagementCvdInfo cvdInfo = null;
            ASyncInvoke(() =>
            {
                var cvdInfoList = api.GetCVDs(new List<PvdId>() { pvdId });
                if (cvdInfoList.Count == 1)
                    cvdInfo = cvdInfoList[0];
            },
                    () =>
                    {
                        if (cvdInfo == null)
                            return;
                        // The CVD is stored in the server's request-args slot before navigating;
                        // this presenter's AddFilter reads and clears that same slot when its view
                        // is shown.
                        Snapin.GetViewRequestArgs(this.assignmentListView.ViewEnvironment.ServerIP).CvdInfo = cvdInfo;
                        // Navigation only happens when the lookup found exactly one CVD.
                        this.assignmentListView.ViewEnvironment.GoToNode(cvdInfo.Reference ? NodeType.CvdReferenceRegular : NodeType.CvdRegular);
                    });
        }
    }
}
