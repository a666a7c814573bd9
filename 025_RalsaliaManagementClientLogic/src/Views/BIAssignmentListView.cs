/*
 * Shows layer assignments as a paged, filterable list inside a deployment container control, with
 * status counters, permission-gated context-menu actions and eleven nested column definitions.
 * OnInitializeControl must run first: it takes the container from the view environment and binds
 * the list control, and OnInitialize then uses that container to register the status counters,
 * hook its events, add actions and build the paging model and presenter. User actions are raised
 * outward as events carrying the currently selected assignments. AddCounterFilters rebuilds the
 * counters with fresh totals and keeps the last clicked status highlighted, and Close detaches the
 * handlers attached during initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ManagementStrings = Ralsalia.Common.ManagementStrings;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Resources.DisplayEnums;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common.DisplayEnum;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class BIAssignmentListView : StandardListView<AssignmentInfo>, IBIAssignmentListView
    {
        /// <summary>
        /// Backing delegates for the explicit events below; the Invoke methods read these fields
        /// and pass on either the current selection or the clicked value.
        /// </summary>
        private Action<bool> showHistoryClick;
        private Action<IList<AssignmentInfo>> onCancelAssignments;
        private Action<IList<AssignmentInfo>> onApplyAssignments;
        private Action<AssignmentStatus> onCounterFilterClick;

        /// <summary>
        /// Status whose counter is drawn highlighted when the counters are rebuilt. It starts at
        /// Total to match the initial counter setup and changes whenever a counter click is
        /// forwarded.
        /// </summary>
        private AssignmentStatus highlightedStatus = AssignmentStatus.Total;

        /// <summary>
        /// These stay null when AddActions does not create them, and they are handed to the enable
        /// helpers in OnSelectionChanged as they are.
        /// </summary>
        private IClientAction cancelAction;
        private IClientAction applyAction;
        private IClientAction gotoCvdAction;

        /// <summary>
        /// Cast from the view environment in OnInitializeControl; any member that dereferences it
        /// before that call would fail on null.
        /// </summary>
        private IBIDeploymentControl biDeploymentControl;

        public event Action<bool> ShowHistoryClick
        {
            add { showHistoryClick += value; }
            remove { showHistoryClick -= value; }
        }

        public event Action<IList<AssignmentInfo>> OnCancelAssignments
        {
            add { onCancelAssignments += value; }
            remove { onCancelAssignments -= value; }
        }

        public event Action<IList<AssignmentInfo>> OnApplyAssignments
        {
            add { onApplyAssignments += value; }
            remove { onApplyAssignments -= value; }
        }

        public event Action<AssignmentStatus> OnCounterFilterClick
        {
            add { onCounterFilterClick += value; }
            remove { onCounterFilterClick -= value; }
        }

        /// <summary>
        /// Forwards to the container control, so reading or writing it before OnInitializeControl
        /// fails.
        /// </summary>
        public bool ShowingHistory
        {
            get { return biDeploymentControl.ShowingHistory; }
            set { biDeploymentControl.ShowingHistory = value; }
        }

        /// <summary>
        /// Returns the same list instance on every read, so changes made through it are seen by
        /// later reads.
        /// </summary>
        protected override IList<ColumnInfo> DefaultColumns => defaultColumns;

        /// <summary>
        /// Eleven columns; the type and status columns receive display enums that turn their
        /// integer codes into text.
        /// </summary>
        readonly IList<ColumnInfo> defaultColumns = new List<ColumnInfo>
        {
            new CvdIdColumn(),
            new CvdNameColumn(),
            new TypeColumn(new Management.Common.DisplayEnum.AssignmentTypeStringEnum()),
            new BaseImageColumn(),
            new StartTimeColumn(),
            new EndTimeColumn(),
            new UserNameColumn(),
            new StatusColumn(new AssignmentStatusStringEnum()),
            new VendorColumn(),
            new OSColumn(),
            new TaskIdColumn(),
        };

        public override IPresenter OnInitialize()
        {
            // Assigned before base.OnInitialize runs, so the base setup already has the CvdId sort
            // property in place.
            DefaultSortBy = new CvdIdColumn().SortProperty;

            base.OnInitialize();

            // Registers all ten counters with an empty count and only Total highlighted.
            // AddCounterFilters later replaces them with the same ids, labels and locations plus
            // real totals.
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.Total, ManagementStrings.Total(), "", BIAssignmentWindowCounterLocations.Total, true);
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.Blocked, ManagementStrings.Blocked(), "", BIAssignmentWindowCounterLocations.Completed, false);
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.PendingBiCopy, ManagementStrings.PendingLayerCopy(), "", BIAssignmentWindowCounterLocations.InProgress, false);
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.Pending, ManagementStrings.Pending(), "", BIAssignmentWindowCounterLocations.InProgress, false);
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.Cancelled, ManagementStrings.Canceled(), "", BIAssignmentWindowCounterLocations.Completed, false);
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.Throttled, ManagementStrings.Throttled(), "", BIAssignmentWindowCounterLocations.InProgress, false);
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.Downloading, ManagementStrings.Downloading(), "", BIAssignmentWindowCounterLocations.InProgress, false);
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.Committing, ManagementStrings.Committing(), "", BIAssignmentWindowCounterLocations.InProgress, false);
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.Rejected, ManagementStrings.Rejected(), "", BIAssignmentWindowCounterLocations.Completed, false);
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.Done, ManagementStrings.Done(), "", BIAssignmentWindowCounterLocations.Completed, false);

            // These subscriptions are paired with removals in Close; a refresh from the container
            // goes straight to the base refresh handler.
            biDeploymentControl.ShowHistoryClick += InvokeShowHistoryClick;
            biDeploymentControl.OnCounterFilterClick += InvokeOnCounterFilterClick;
            biDeploymentControl.OnRefresh += base.OnRefresh;

            // Must run before selection changes are handled, because OnSelectionChanged reads the
            // action fields that AddActions fills in.
            AddActions();

            // Paging model keyed by the long assignment Id: the extractor yields the Id, the
            // identity comparer matches rows by Id, and the content comparer hashes by Id as well.
            var model = new PagingModel<AssignmentInfo, long>(SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateAssignmentQuery(), PageProperties, new AssignmentInfoIdentityComparer(), new AssignmentInfoContentComparer(this), new AssignmentIdentityExtractor(), new ReflectionObjectCopier<AssignmentInfo>());

            return new BIAssignmentListPresenter(this, model, new Timer());
        }

        private void AddActions()
        {
            // The cancel action is created only when the server grants CancelTasks; otherwise
            // cancelAction stays null.
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.CancelTasks))
            {
                cancelAction = AddListViewItemContextMenuAction(ManagementStrings.Cancel(), InvokeOnCancelAssignments);
            }

            // When this check fails, applyAction stays null and OnSelectionChanged receives null
            // for it.
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.CancelTasks))
            {
                applyAction = AddListViewItemContextMenuAction(ManagementStrings.ApplyMigration(), InvokeOnApplyAssignments);
            }

            // The separator is added regardless of which permissions were granted.
            AddSelectionActionSeparator();

            // The go-to action appears if the user may view either CVDs or devices.
            bool showGotoCvd = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewCvds)
                               ||
                               UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP,
                                   UserActions.ViewDevices);

            if (showGotoCvd)
            {
                gotoCvdAction = AddListViewItemContextMenuAction(ManagementStrings.GoToCvd(), OnGoToCvd);
            }
        }


        /// <summary>
        /// Raises OnApplyAssignments with the whole current selection; nothing is raised when no
        /// handler is attached.
        /// </summary>
        private void InvokeOnApplyAssignments()
        {
            if (onApplyAssignments != null)
            {
                onApplyAssignments(GetSelectedDomainObjects());
            }
        }

        /// <summary>
        /// Backing delegate for OnGoToCvdAction, raised from OnGoToCvd.
        /// </summary>
        private Action<PvdId> onGotToCvdAction;

        public event Action<PvdId> OnGoToCvdAction
        {
            add { onGotToCvdAction += value; }
            remove { onGotToCvdAction -= value; }
        }

        private void InvokeOnCancelAssignments()
        {
            // Copied into a local first, so a handler removed between the null check and the call
            // cannot leave a null delegate to invoke.
            Action<IList<AssignmentInfo>> action = onCancelAssignments;
            if (action != null)
            {
                action(GetSelectedDomainObjects());
            }
        }

        private void InvokeShowHistoryClick(bool obj)
        {
            Action<bool> action = showHistoryClick;
            if (action != null)
            {
                action(obj);
            }
        }

        /// <summary>
        /// Lets callers select a status as if its counter had been clicked, including updating the
        /// highlighted status.
        /// </summary>
        public void FireCounterFilterSelectionChanged(AssignmentStatus assignmentStatus)
        {
            InvokeOnCounterFilterClick(assignmentStatus);
        }

        private void InvokeOnCounterFilterClick(AssignmentStatus obj)
        {
            // Recorded before handlers run, so a counter rebuild triggered by a handler already
            // highlights this status.
            highlightedStatus = obj;
            Action<AssignmentStatus> action = onCounterFilterClick;
            if (action != null)
            {
                action(obj);
            }
        }

        /// <summary>
        /// Sends only the PvdId of the first selected item; because it indexes element 0, it needs
        /// at least one selection.
        /// </summary>
        private void OnGoToCvd()
        {
            if (onGotToCvdAction != null)
            {
                onGotToCvdAction(GetSelectedDomainObjects()[0].PvdId);
            }
        }

        public override void OnInitializeControl()
        {
            // A direct cast, so it throws InvalidCastException if the environment's container does
            // not implement IBIDeploymentControl.
            biDeploymentControl = (IBIDeploymentControl) ViewEnvironment.ContainerControl;

            // The list control and its data source come from the container; the list-side handlers
            // attached here are the ones Close removes.
            dataListControl = biDeploymentControl.BIListContainerControl;
            dataListControl.SetItemsSource(dataTable);

            dataListControl.QuickSearchTextChanged += OnQuickSearchTextChanged;
            dataListControl.ClearFiltersClick += ClearFiltersActionButton;

            dataListControl.EditFiltersControl.FiltersChanged += OnFilterAction;
            dataListControl.OnRefresh += InvokeOnRefreshAction;
            dataListControl.OnCopy += InvokeCopyAction;
        }

        protected override string GetTypeName(bool isMultiple)
        {
            // Picks the noun by isMultiple; for example, false gives "layer assignment".
            return isMultiple ? "layer assignments" : "layer assignment";
        }

        /// <summary>
        /// Builds the confirmation from the first selected assignment's PvdName and the selection
        /// count, so it needs a non-empty selection.
        /// </summary>
        public bool ShowConfirmApplyMigrationMessage()
        {
            IList<AssignmentInfo> assignmentInfos = GetSelectedDomainObjects();

            return ShowConfirmActionMessage(ManagementStrings.ApplyMigrationOn(), assignmentInfos[0].PvdName, assignmentInfos.Count);
        }

        public void AddCounterFilters(IQueryPage<AssignmentInfo> totalResult, IQueryPage<AssignmentInfo> blockedResult, IQueryPage<AssignmentInfo> pendingBiCopyResult, IQueryPage<AssignmentInfo> pendingResult, IQueryPage<AssignmentInfo> cancelledResult, IQueryPage<AssignmentInfo> throttledResult, IQueryPage<AssignmentInfo> downloadingResult, IQueryPage<AssignmentInfo> committingResult, IQueryPage<AssignmentInfo> rejectedResult, IQueryPage<AssignmentInfo> doneResult)
        {
            // Cleared first, so the ten calls below replace the existing counters instead of
            // adding to them. Each counter shows its page's TotalElements as text (for example, 42
            // pending gives "42") and is highlighted only when its status equals
            // highlightedStatus.
            biDeploymentControl.ClearCounterFilters();
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.Total, ManagementStrings.Total(), totalResult.TotalElements.ToString(), BIAssignmentWindowCounterLocations.Total, highlightedStatus == AssignmentStatus.Total);
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.Blocked, ManagementStrings.Blocked(), blockedResult.TotalElements.ToString(), BIAssignmentWindowCounterLocations.Completed, highlightedStatus == AssignmentStatus.Blocked);
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.PendingBiCopy, ManagementStrings.PendingLayerCopy(), pendingBiCopyResult.TotalElements.ToString(), BIAssignmentWindowCounterLocations.InProgress, highlightedStatus == AssignmentStatus.PendingBiCopy);
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.Pending, ManagementStrings.Pending(), pendingResult.TotalElements.ToString(), BIAssignmentWindowCounterLocations.InProgress, highlightedStatus == AssignmentStatus.Pending);
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.Cancelled, ManagementStrings.Canceled(), cancelledResult.TotalElements.ToString(), BIAssignmentWindowCounterLocations.Completed, highlightedStatus == AssignmentStatus.Cancelled);
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.Throttled, ManagementStrings.Throttled(), throttledResult.TotalElements.ToString(), BIAssignmentWindowCounterLocations.InProgress, highlightedStatus == AssignmentStatus.Throttled);
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.Downloading, ManagementStrings.Downloading(), downloadingResult.TotalElements.ToString(), BIAssignmentWindowCounterLocations.InProgress, highlightedStatus == AssignmentStatus.Downloading);
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.Committing, ManagementStrings.Committing(), committingResult.TotalElements.ToString(), BIAssignmentWindowCounterLocations.InProgress, highlightedStatus == AssignmentStatus.Committing);
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.Rejected, ManagementStrings.Rejected(), rejectedResult.TotalElements.ToString(), BIAssignmentWindowCounterLocations.Completed, highlightedStatus == AssignmentStatus.Rejected);
            biDeploymentControl.AddCounterFilter((int)AssignmentStatus.Done, ManagementStrings.Done(), doneResult.TotalElements.ToString(), BIAssignmentWindowCounterLocations.Completed, highlightedStatus == AssignmentStatus.Done);
        }

        /// <summary>
        /// Detaches the same handler pairs that OnInitialize and OnInitializeControl attached, so
        /// the container and list stop calling into this view, and then lets the base class close.
        /// </summary>
        public override void Close()
        {
            biDeploymentControl.ShowHistoryClick -= InvokeShowHistoryClick;
            biDeploymentControl.OnCounterFilterClick -= InvokeOnCounterFilterClick;
            biDeploymentControl.OnRefresh -= base.OnRefresh;

            dataListControl.QuickSearchTextChanged -= OnQuickSearchTextChanged;
            dataListControl.ClearFiltersClick -= ClearFiltersActionButton;

            dataListControl.EditFiltersControl.FiltersChanged -= OnFilterAction;
            dataListControl.OnRefresh -= InvokeOnRefreshAction;
            dataListControl.OnCopy -= InvokeCopyAction;

            base.Close();
        }

        protected override void OnSelectionChanged()
        {
            // Base handling runs first, then each action's enabled state is recomputed for the new
            // selection.
            base.OnSelectionChanged();

            IList<AssignmentInfo> assignments = GetSelectedDomainObjects();

            // Cancel is judged with a predicate that rejects obsolete assignments.
            GetAllActionEnabled(cancelAction, assignments, x => !x.Obsolete);
            // HasFlag on the combined value needs both the AppLayer and BaseLayer bits set. For
            // example, a type with only AppLayer fails this predicate, and a Cancelled status
            // fails it too.
            GetAllActionEnabled(applyAction, assignments,
                x => ((AssignmentType) x.Type).HasFlag((AssignmentType.AppLayer | AssignmentType.BaseLayer)) && !(x.Status == (int) AssignmentStatus.Cancelled));

            // The go-to action's state is set by the single-selection helper from the current
            // selection.
            GetSingleSelectionActionEnabled(gotoCvdAction, assignments);
        }

        /// <summary>
        /// Chooses the singular or plural word by count (1 gives Assignment, 3 gives Assignments)
        /// and passes SnapIn's nullable answer through unchanged.
        /// </summary>
        public bool? ShowConfirmApplyMigartionWarningMessage(IList<AssignmentInfo> assignments)
        {
            string message = ManagementStrings.ApplyMigrationDescription(assignments.Count,
                assignments.Count == 1 ? ManagementStrings.Assignment() : ManagementStrings.Assignments());
            return SnapIn.ShowConfirmOrCancelActionMessage(message, ManagementStrings.ApplyMigration());
        }

        /// <summary>
        /// Works like ShowConfirmApplyMigrationMessage but names the first selected item by its
        /// TaskId instead of its PvdName, so it also needs a non-empty selection.
        /// </summary>
        public bool ShowConfirmApplyMigrationRegularMessage()
        {
            IList<AssignmentInfo> assignmentInfos = GetSelectedDomainObjects();
            return ShowConfirmActionMessage(ManagementStrings.ApplyMigrationOn(),
                assignmentInfos[0].TaskId.ToString(), assignmentInfos.Count);
        }

        /// <summary>
        /// Content comparer whose hash depends only on Id, which matches the identity the paging
        /// model uses.
        /// </summary>
        private class AssignmentInfoContentComparer : DefaultContentComparer<AssignmentInfo>
        {
            public AssignmentInfoContentComparer(IListView<AssignmentInfo> view)
                : base(view)
            {
            }

            public override int GetHashCode(AssignmentInfo obj)
            {
                // Dereferences obj, so a null argument throws.
                return obj.Id.GetHashCode();
            }
        }

        /// <summary>
        /// Matches assignments by Id alone: two nulls are equal, one null against a value is not,
        /// and the hash is the Id value itself.
        /// </summary>
        public class AssignmentInfoIdentityComparer : IIdentityComparer<AssignmentInfo>
        {
            public bool Equals(AssignmentInfo x, AssignmentInfo y)
            {
                if (x == null && y == null)
                {
                    return true;
                }

                if (x == null || y == null)
                {
                    return false;
                }

                return x.Id.Equals(y.Id);
            }

            public long GetHashCode(AssignmentInfo obj)
            {
                return obj.Id;
            }
        }

        /// <summary>
        /// Supplies the paging model with the long key it pages by.
        /// </summary>
        private class AssignmentIdentityExtractor : IIdentityExtractor<AssignmentInfo, long>
        {
            public long ExtractIdentity(AssignmentInfo element)
            {
                return element.Id;
            }
        }

        /// <summary>
        /// Shows the assignment's PvdId under the CVD id property; Clone copies display name, size
        /// and visibility.
        /// </summary>
        [Serializable]
        public class CvdIdColumn : IDColumnInfo<AssignmentInfo>
        {
            public CvdIdColumn()
                : base(ElementProperties.ASSIGNMENT_CVD_ID)
            {
            }

            protected override string InnerCalculatePresentedString(AssignmentInfo item)
            {
                return item.PvdId.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new CvdIdColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        /// <summary>
        /// Shows PvdName under the CVD name property with a base width argument of 120.
        /// </summary>
        [Serializable]
        public class CvdNameColumn : GenericColumnInfo<AssignmentInfo>
        {
            public CvdNameColumn()
                : base(ElementProperties.ASSIGNMENT_CVD_NAME, 120)
            {
            }

            public override ColumnInfo Clone()
            {
                return new CvdNameColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }

            protected override string InnerCalculatePresentedString(AssignmentInfo ci)
            {
                return ci.PvdName;
            }
        }

        /// <summary>
        /// Shows name and version together and exposes both the name and version properties as its
        /// filter properties.
        /// </summary>
        [Serializable]
        public class BaseImageColumn : GenericColumnInfo<AssignmentInfo>
        {
            private readonly ElementProperties[] filterProperties = new ElementProperties[] { ElementProperties.ASSIGNMENT_BASE_IMAGE_NAME, ElementProperties.ASSIGNMENT_BASE_IMAGE_VERSION };

            public BaseImageColumn()
                : base(ElementProperties.ASSIGNMENT_BASE_IMAGE, 160)
            {
            }

            protected override string InnerCalculatePresentedString(AssignmentInfo item)
            {
                // A space separates the two parts; for example, name Base and version 3 give "Base
                // 3".
                return item.BaseImageName + " " + item.BaseImageIdentifier.Version;
            }

            public override ElementProperties[] FilterProperties => filterProperties;

            public override ColumnInfo Clone()
            {
                return new BaseImageColumn
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        [Serializable]
        public class StartTimeColumn : GenericColumnInfo<AssignmentInfo>
        {
            public StartTimeColumn()
                : base(ElementProperties.ASSIGNMENT_START_TIME, 130)
            {
            }

            protected override string InnerCalculatePresentedString(AssignmentInfo item)
            {
                // Converted to local time, then formatted with the default DateTime.ToString
                // format of the current culture.
                return item.StartTime.ToLocalTime().ToString();
            }

            public override ColumnInfo Clone()
            {
                return new StartTimeColumn
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        [Serializable]
        public class EndTimeColumn : GenericColumnInfo<AssignmentInfo>
        {
            public EndTimeColumn()
                : base(ElementProperties.ASSIGNMENT_END_TIME, 130)
            {
            }

            protected override string InnerCalculatePresentedString(AssignmentInfo item)
            {
                // A null end time shows as an empty cell; otherwise it is formatted like the start
                // time.
                return item.EndTime == null ? "" : item.EndTime.Value.ToLocalTime().ToString();
            }

            public override ColumnInfo Clone()
            {
                return new EndTimeColumn
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        [Serializable]
        public class UserNameColumn : GenericColumnInfo<AssignmentInfo>
        {
            public UserNameColumn()
                : base(ElementProperties.ASSIGNMENT_USERNAME, 120)
            {
            }

            protected override string InnerCalculatePresentedString(AssignmentInfo item)
            {
                // A null user name shows as an empty cell.
                return item.Username ?? "";
            }

            public override ColumnInfo Clone()
            {
                return new UserNameColumn
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        [Serializable]
        public class StatusColumn : GenericColumnInfo<AssignmentInfo>
        {
            /// <summary>
            /// Shared mutable display enum: each call sets CodeValue and then reads the text, and
            /// Clone hands the same instance to the copy.
            /// </summary>
            private readonly IDisplayEnum<int> display;

            public StatusColumn(IDisplayEnum<int> display)
                : base(ElementProperties.ASSIGNMENT_STATUS, 130)
            {
                this.display = display;
            }

            protected override string InnerCalculatePresentedString(AssignmentInfo item)
            {
                display.CodeValue = item.Status;

                var additionalInfo = "";
                // Only Downloading and Committing append progress; for example, Progress 40 yields
                // the status text followed by " (40%)".
                if (item.Status == (int) AssignmentStatus.Downloading ||
                    item.Status == (int) AssignmentStatus.Committing)
                {
                    additionalInfo = " (" + item.Progress + "%)";
                }

                return display.DisplayStringValue + additionalInfo;
            }

            public override ColumnInfo Clone()
            {
                return new StatusColumn(display)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        [Serializable]
        public class VendorColumn : GenericColumnInfo<AssignmentInfo>
        {
            public VendorColumn()
                : base(ElementProperties.ASSIGNMENT_HARDWARE_VENDOR, 120)
            {
            }

            protected override string InnerCalculatePresentedString(AssignmentInfo containerInfo)
            {
                // A null vendor name shows as an empty cell.
                return containerInfo.VendorName ?? "";
            }

            public override ColumnInfo Clone()
            {
                return new VendorColumn
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        [Serializable]
        public class OSColumn : GenericColumnInfo<AssignmentInfo>
        {
            /// <summary>
            /// Not readonly, because Refresh replaces it with a new instance.
            /// </summary>
            IDisplayEnum<int> display = new OSVersionStringEnum();

            public OSColumn() : base(ElementProperties.ASSIGNMENT_OS, 120, false)
            {
            }

            protected override string InnerCalculatePresentedString(AssignmentInfo containerInfo)
            {
                // Formats the OSVersion code through the current display enum instance.
                return display.ToString(containerInfo.OSVersion);
            }

            public override ColumnInfo Clone()
            {
                return new OSColumn
                {
                    Size = Size
                };
            }

            /// <summary>
            /// Replaces only this column's display enum with a fresh instance; the other columns
            /// keep the instances they were given.
            /// </summary>
            public override void Refresh()
            {
                display = new OSVersionStringEnum();
            }
        }

        [Serializable]
        private class TaskIdColumn : GenericColumnInfo<AssignmentInfo>
        {
            /// <summary>
            /// Exposes both the task id and task name properties for filtering, while the cell
            /// itself shows only TaskId.
            /// </summary>
            private readonly ElementProperties[] filterProperties = new ElementProperties[] { ElementProperties.ASSIGNMENT_TASK_ID, ElementProperties.ASSIGNMENT_TASK_NAME };

            public TaskIdColumn()
                : base(ElementProperties.ASSIGNMENT_TASK_ID, 120, false)
            {
            }

            public override ElementProperties[] FilterProperties => filterProperties;

            /// <summary>
            /// Formats TaskId with its default ToString.
            /// </summary>
            protected override string InnerCalculatePresentedString(AssignmentInfo item)
            {
                return item.TaskId.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new TaskIdColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        /// <summary>
        /// Formats the integer Type code through the display enum passed in; Clone shares that same
        /// instance with the copy.
        /// </summary>
        [Serializable]
        public class TypeColumn : GenericColumnInfo<AssignmentInfo>
        {
            private readonly IDisplayEnum<int> display;

            public TypeColumn(IDisplayEnum<int> display)
                : base(ElementProperties.ASSIGNMENT_TYPE, 150, true)
            {
                this.display = display;
            }

            protected override string InnerCalculatePresentedString(AssignmentInfo assignmentInfo)
            {
                return display.ToString(assignmentInfo.Type);
            }

            public override ColumnInfo Clone()
            {
                return new TypeColumn(display)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }
    }
}
