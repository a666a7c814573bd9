/*
 * Shows the transactions of one server as a paged, sortable list, with one column class per
 * transaction field and a properties action and a go-to-CVD action. OnInitialize must run first:
 * it sets the default sort, builds a paging model over the server's transaction query, creates the
 * actions and returns the presenter that drives the view. The model relies on the nested comparers
 * and the identity extractor, which all key a transaction by its TransactionId. The showAction and
 * gotoCvdAction fields are set in OnInitialize and enabled in OnSelectionChanged. User actions are
 * passed on through the ShowPropertiesAction and GoToCvdAction events, and ShowTransaction opens
 * the resulting properties window.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;
using IDisplayEnum = Ralsalia.Common.IDisplayEnum<int>;
using TransactionsResources = Ralsalia.Management.Common.DisplayEnum.TransactionTypeStringEnum;
using SserverResources = Ralsalia.Common.Resources.DisplayEnums.TransactionStatusStringEnum;

namespace Ralsalia.Management.ClientLogic.Views {

    public class TransactionListView : StandardListView<TransactionInfo>, ITransactionListView {
        #region Members

        /// <summary>
        /// The action used to show transaction properties.
        /// </summary>
        private IClientAction showAction;
        /// <summary>
        /// Go to CVD action.
        /// </summary>
        private IClientAction gotoCvdAction;

        #endregion
        #region Handlers
        
        /// <summary>
        /// Raised with the PvdId of the one selected transaction when the user picks the go-to-CVD
        /// menu item; with no subscriber the click does nothing.
        /// </summary>
        public event Action<PvdId> GoToCvdAction;

        /// <summary>
        /// Initializes the view.
        /// </summary>
        /// <returns>The instance of the initial presenter.</returns>
        public override IPresenter OnInitialize() {
            //set default sorting
            DefaultSortBy = new StartTimeColumn(true).SortProperty;
            // Sort by the start time column's sort property in descending order, so the newest
            // transactions come first. The StartTimeColumn instance is built only to read that
            // property.
            DefaultOrder = ElementsOrder.DESCENDING;

            base.OnInitialize();

            // The model pages through the server's transaction query using the page settings. It
            // identifies rows by TransactionId through the identity comparer and extractor,
            // compares row content through a comparer bound to this view, and copies elements by
            // reflection.
            PagingModel<TransactionInfo, TransactionId> model = new PagingModel<TransactionInfo, TransactionId>(
                    SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateTransactionQuery(), PageProperties,
                    new TransactionInfoIdentityComparer(), new TransactionInfoContentComparer(this),
                    new TransactionIdentityExtractor(), new ReflectionObjectCopier<TransactionInfo>());

            // The presenter gets this view, the same server API, the model and the page size; it
            // is the value OnInitialize returns.
            TransactionListPresenter presenter = new TransactionListPresenter(this,
                SnapIn.ManagementApi(ViewEnvironment.ServerIP), model, PageProperties.PageSize, null);
            
            AddSelectionActionSeparator();
            // Kept in a field so OnSelectionChanged can enable it only when exactly one row is
            // selected.
            showAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.Properties(),
                                                                    OnShowPropertiesAction, ToolbarIcon.Props);
            
            // Either the CVD or the reference CVD view right on this server is
            // enough. Without one of them the action is never created and gotoCvdAction stays
            // null, which is why its later uses are null-checked.
            bool operationAllowed = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewCvds) ||
                UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewReferenceCvds);
            if (operationAllowed) {
                gotoCvdAction = AddListViewItemContextMenuAction(ManagementStrings.GoToCvd(), OnGoToCvd);
            }

            return presenter;
        }

        /// <summary>
        /// Reads the first selected transaction. This relies on the action being enabled only when
        /// exactly one row is selected.
        /// </summary>
        private void OnGoToCvd() {
            if (GoToCvdAction != null) {
                GoToCvdAction(GetSelectedDomainObjects()[0].PvdId);
            }
        }

        #endregion

        #region Overrides of ListView<TransactionInfo>

        /// <summary>
        /// Returns the type name to show for transaction/s.
        /// </summary>
        /// <param name="isMultiple">Indicates whether there are more then a single transaction.</param>
        /// <returns>The type name to show.</returns>
        protected override string GetTypeName(bool isMultiple) {
            // The labels are lowercase and in English, singular for one transaction and plural for
            // more.
            return (isMultiple) ? "transactions" : "transaction";
        }

        /// <summary>
        /// Called when the selection changes.
        /// </summary>
        protected override void OnSelectionChanged() {
            base.OnSelectionChanged();
            IList<TransactionInfo> selected = GetSelectedDomainObjects();
            // Enabled only for a single selection. Both zero and several selected rows disable the
            // properties and go-to-CVD actions.
            showAction.Enabled = selected.Count == 1;
            if (gotoCvdAction != null) {
                gotoCvdAction.Enabled = selected.Count == 1;
            }
        }
        /// <summary>
        /// Raised both on a row double click and from the properties toolbar or menu action, each
        /// time with a single transaction.
        /// </summary>
        public event Action<TransactionInfo> ShowPropertiesAction;
        /// <summary>
        /// Called on item double click.
        /// </summary>
        /// <param name="item">The double clicked item.</param>
        protected override void RowDefaultAction(TransactionInfo item) {
            // A double click passes the clicked item itself, not the current selection.
            if (ShowPropertiesAction != null) {
                ShowPropertiesAction(item);
            }
        }
        
        /// <summary>
        /// Called when the user selects the show properties action.
        /// </summary>
        private void OnShowPropertiesAction() {
            if (ShowPropertiesAction != null) {
                // Uses the first selected item; the action is enabled only while exactly one row
                // is selected.
                ShowPropertiesAction(GetSelectedDomainObjects()[0]);
            }
        }

        #endregion        

        /// <summary>
        /// Shows the properties window of a transaction.
        /// </summary>
        /// <param name="evnt">The transaction to show.</param>
        /// <param name="subTrans">The sub transactions of the transaction.</param>
        public void ShowTransaction(TransactionInfo evnt, IList<SubTransactionInfo> subTrans) {
            // The window is built by the form factory from the transaction and its
            // sub-transactions, then shown as a dialog. SnapIn must implement IManagementConsole,
            // or the cast throws InvalidCastException.
            IManagementWindow window = ClientEnvironment.FormFactory.CreateTransactionPropsWindow(evnt, subTrans);
            ((IManagementConsole)SnapIn).ShowDialog(window);
        }

        #region Default Columns

        /// <summary>
        /// Column order here is the default display order. The bool argument sets initial
        /// visibility: the file count, post-dedup size and pre-LZ size columns start hidden, and
        /// the rest start shown. CvdIdColumn takes its visibility and width from its base.
        /// </summary>
        private readonly IList<ColumnInfo> defaultColumns = new List<ColumnInfo> {
            new CvdIdColumn(),
            new CvdNameColumn(true),
            new TypeColumn(true, new TransactionsResources()),
            new StatusColumn(true, new SserverResources()),
            new BaseImageColumn(true),
            new TotalFileCountColumn(false),
            new PostDedupFileCount(false),
            new TotalSizeColumn(true),            
            new PostDedupDataSize(false),
            new PreLzTransferSize(false),
            new ActualSizeColumn(true),
            new BranchReflectorTransferSizeColumn(true),
            new SavingsColumn(true),
            new StartTimeColumn(true),
            new EndTimeColumn(true),
            new DurationColumn(true),
        };

        /// <summary>
        /// Gets the default columns for this view.
        /// </summary>
        protected override IList<ColumnInfo> DefaultColumns {
            // Returns the same list instance on every call, so the columns come from one shared
            // set of column objects for this view.
            get { return defaultColumns; }
        }
      
        /// <summary>
        /// CVD ID column.
        /// </summary>
        [Serializable]
        public class CvdIdColumn : IDColumnInfo<TransactionInfo> {
            /// <summary>
            /// IDColumnInfo takes only the element property; width and initial visibility come from
            /// that base.
            /// </summary>
            public CvdIdColumn()
                : base(ElementProperties.TRANSACTION_CVD_ID) { }

            protected override string InnerCalculatePresentedString(TransactionInfo item) {
                return item.PvdId.ToString();
            }

            public override ColumnInfo Clone() {
                // Visible is copied through the initializer because this column's constructor has
                // no visibility parameter, unlike the other columns here.
                return new CvdIdColumn {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        /// <summary>
        /// CVD name column.
        /// </summary>
        [Serializable]
        public class CvdNameColumn : GenericColumnInfo<TransactionInfo> {
            public CvdNameColumn(bool visible)
                : base(ElementProperties.TRANSACTION_CVD_NAME, 150, visible) { }

            protected override string InnerCalculatePresentedString(TransactionInfo item)
            {
                // A null CVD name shows as an empty cell instead of failing.
                return item.PvdName ?? string.Empty;
            }

            public override ColumnInfo Clone() {
                return new CvdNameColumn(Visible) {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Transaction type column.
        /// </summary>
        [Serializable]
        public class TypeColumn : GenericColumnInfo<TransactionInfo> {
            private readonly IDisplayEnum display;

            /// <summary>
            /// The display enum turns the numeric transaction type into text, so the same column
            /// can be given a different resource set.
            /// </summary>
            public TypeColumn(bool visible, IDisplayEnum display)
                : base(ElementProperties.TRANSACTION_TYPE, 100, visible) {
                this.display = display;
            }

            protected override string InnerCalculatePresentedString(TransactionInfo item) {
                // The TransactionType enum is cast to int because the display enum is keyed by
                // int.
                return display.ToString((int)item.TransactionType);
            }

            public override ColumnInfo Clone() {
                // The clone shares the same display instance instead of creating a new one.
                return new TypeColumn(Visible, display) {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }
        
        /// <summary>
        /// Transaction starting time column.
        /// </summary>
        [Serializable]
        public class StartTimeColumn : GenericColumnInfo<TransactionInfo> {
            public StartTimeColumn(bool visible)
                : base(ElementProperties.TRANSACTION_START, 120, visible) { }

            protected override string InnerCalculatePresentedString(TransactionInfo item) {
                // DateTime.ToLocalTime treats an Unspecified kind as UTC and leaves a Local value
                // unchanged. ToString() then uses the current culture's default date and time
                // format.
                return item.StartTime.ToLocalTime().ToString();
            }
            
            public override ColumnInfo Clone() {
                return new StartTimeColumn(Visible) {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }
        
        /// <summary>
        /// Transaction ending time column.
        /// </summary>
        [Serializable]
        public class EndTimeColumn : GenericColumnInfo<TransactionInfo> {
            public EndTimeColumn(bool visible)
                : base(ElementProperties.TRANSACTION_END, 120, visible) { }

            protected override string InnerCalculatePresentedString(TransactionInfo item) {
                // EndTime is nullable; a null end time shows as an empty cell.
                if (item.EndTime != null) {
                    return ((DateTime)item.EndTime).ToLocalTime().ToString();
                }
                return string.Empty;
            }

            public override ColumnInfo Clone() {
                return new EndTimeColumn(Visible) {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Transaction duration column.
        /// </summary>
        [Serializable]
        public class DurationColumn : GenericColumnInfo<TransactionInfo> {
            public DurationColumn(bool visible)
                : base(ElementProperties.TRANSACTION_DURATION, 120, visible) { }

            protected override string InnerCalculatePresentedString(TransactionInfo item) {
                // Format the time span as days followed by hours, minutes and seconds
                TimeSpan timespan = item.Duration;
                // For example, 1 day, 2 hours, 3 minutes and 4 seconds gives "01d 02:03:04". "00"
                // is a minimum width, so 120 days gives "120d". Milliseconds are dropped.
                return string.Format("{0:00}d {1:00}:{2:00}:{3:00}", timespan.Days, timespan.Hours, timespan.Minutes, timespan.Seconds);
            }
            
            public override ColumnInfo Clone() {
                return new DurationColumn(Visible) {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }
        
        /// <summary>
        /// Status column.
        /// </summary>
        [Serializable]
        public class StatusColumn : GenericColumnInfo<TransactionInfo> {
            private readonly IDisplayEnum display;

            public StatusColumn(bool visible, IDisplayEnum display)
                : base(ElementProperties.TRANSACTION_STATUS, 120, visible) {                
                this.display = display;
            }

            /// <summary>
            /// The icon is picked by comparing the whole status with ServerError: Success and
            /// InProgress get their own icons, and every other status gets the fail icon.
            /// </summary>
            public override object CalculatePresentedIcon(object item) {
                ServerError status = ((TransactionInfo)item).Status;
                if (status.Equals(ServerError.Success)) {
                    return IconsList.TRANSACTION_SUCCESS;
                }
                if (status.Equals(ServerError.InProgress)) {
                    return IconsList.TRANSACTION_IN_PROGRESS;
                }
                return IconsList.TRANSACTION_FAIL;
            }

            public override ColumnType ColumnType {
                // Marks this as an icon column, so CalculatePresentedIcon supplies the cell image
                // alongside the text.
                get { return ColumnType.Icon; }
            }

            protected override string InnerCalculatePresentedString(TransactionInfo item) {
                // The text comes from the numeric ErrorCode of the status, looked up in the
                // display enum.
                return display.ToString((int)item.Status.ErrorCode);
            }

            public override ColumnInfo Clone() {
                return new StatusColumn(Visible, display) {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Base image column.
        /// </summary>
        [Serializable]
        public class BaseImageColumn : GenericColumnInfo<TransactionInfo> {
            /// <summary>
            /// Filtering on this column uses the base image name and version as two separate
            /// properties, not the combined base image property.
            /// </summary>
            private readonly ElementProperties[] filterProperties = new ElementProperties[] { ElementProperties.TRANSACTION_BASE_IMAGE_NAME, ElementProperties.TRANSACTION_BASE_IMAGE_VERSION };

            public BaseImageColumn(bool visible)
                : base(ElementProperties.TRANSACTION_BASE_IMAGE, 200, visible) { }

            protected override string InnerCalculatePresentedString(TransactionInfo item) {
                // Only assign-type transactions, as judged by TransactionUtil, show a base image;
                // all others show empty text. A null identifier also gives empty text. Otherwise
                // name and version are joined by a space, for example a name of "Gold" with
                // version 3 shows "Gold 3".
                return isAssignBiTransaction(item.TransactionType) ?
                    (item.BaseImageIdentifier == null ? string.Empty : item.BaseImageName + " " + item.BaseImageIdentifier.Version) : string.Empty;
            }

            private bool isAssignBiTransaction(TransactionType transactionType) {
                return TransactionUtil.IsAssignTransaction(transactionType);
            }
                    
            public override ElementProperties[] FilterProperties {
                get { return filterProperties; }
            }

            public override ColumnInfo Clone() {
                return new BaseImageColumn(Visible) {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }
        
        /// <summary>
        /// Total size column.
        /// </summary>
        [Serializable]
        public class TotalSizeColumn : ByteCountColumn<TransactionInfo> {
            public TotalSizeColumn(bool visible)
                : base(ElementProperties.TRANSACTION_TOTAL_SIZE, 120, visible) { }

            protected override string InnerCalculatePresentedString(TransactionInfo item) {
                // The byte count is turned into text by ByteCountColumn.CalculateValue, so every
                // size column here is formatted the same way.
                return CalculateValue(item.TotalSize);
            }

            public override ColumnInfo Clone() {
                return new TotalSizeColumn(Visible) {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Actual size column.
        /// </summary>
        [Serializable]
        public class ActualSizeColumn : ByteCountColumn<TransactionInfo> {
            public ActualSizeColumn(bool visible)
                : base(ElementProperties.TRANSACTION_ACTUAL_SIZE, 120, visible) { }

            protected override string InnerCalculatePresentedString(TransactionInfo item) {
                // Formats ActualSize through the shared byte count formatting of the base class.
                return CalculateValue(item.ActualSize);
            }

            public override ColumnInfo Clone() {
                return new ActualSizeColumn(Visible) {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Branch Transfer size column.
        /// </summary>
        [Serializable]
        public class BranchReflectorTransferSizeColumn : ByteCountColumn<TransactionInfo> {
            public BranchReflectorTransferSizeColumn(bool visible)
                : base(ElementProperties.TRANSACTION_BRANCH_REFLECTOR_TRANSFER_SIZE, 120, visible) { }
            
            protected override string InnerCalculatePresentedString(TransactionInfo item) {
                // Shows ReflectorActualTransferSize, the field this branch reflector column is
                // bound to.
                return CalculateValue(item.ReflectorActualTransferSize);
            }

            public override ColumnInfo Clone() {
                return new BranchReflectorTransferSizeColumn(Visible) {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }


        /// <summary>
        /// Total File Count column.
        /// </summary>
        [Serializable]
        public class TotalFileCountColumn : GenericColumnInfo<TransactionInfo> {
            public TotalFileCountColumn(bool visible)
                : base(ElementProperties.TRANSACTION_TOTAL_FILE_COUNT, 120, visible) { }

            protected override string InnerCalculatePresentedString(TransactionInfo t) {
                // The count is shown as its plain ToString value, without byte formatting.
                return t.TotalFileCount.ToString();
            }

            public override ColumnInfo Clone() {
                return new TotalFileCountColumn(Visible) {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Post Deduplication File Count column.
        /// </summary>
        [Serializable]
        public class PostDedupFileCount : GenericColumnInfo<TransactionInfo> {
            public PostDedupFileCount(bool visible)
                : base(ElementProperties.TRANSACTION_POST_DEDUP_FILE_COUNT, 120, visible) { }

            protected override string InnerCalculatePresentedString(TransactionInfo t) {
                // The post-deduplication file count is shown as a plain number, like the total
                // file count.
                return t.PostDedupFileCount.ToString();
            }

            public override ColumnInfo Clone() {
                return new PostDedupFileCount(Visible) {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Post Deduplication Data Size column.
        /// </summary>
        [Serializable]
        public class PostDedupDataSize : ByteCountColumn<TransactionInfo> {
            public PostDedupDataSize(bool visible)
                : base(ElementProperties.TRANSACTION_POST_DEDUP_DATA_SIZE, 120, visible) { }

            protected override string InnerCalculatePresentedString(TransactionInfo item) {
                // Formats PostDedupDataSize through the shared byte count formatting.
                return CalculateValue(item.PostDedupDataSize);
            }

             public override ColumnInfo Clone() {
                return new PostDedupDataSize(Visible) {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Pre Compression Transfer Size column.
        /// </summary>
        [Serializable]
        public class PreLzTransferSize : ByteCountColumn<TransactionInfo> {
            public PreLzTransferSize(bool visible)
                : base(ElementProperties.TRANSACTION_PRE_LZ_TRANSFER_SIZE, 120, visible) { }

            protected override string InnerCalculatePresentedString(TransactionInfo item) {
                // Formats PreLzTransferSize through the shared byte count formatting.
                return CalculateValue(item.PreLzTransferSize);
            }

            public override ColumnInfo Clone() {
                return new PreLzTransferSize(Visible) {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Savings column.
        /// </summary>
        [Serializable]
        public class SavingsColumn : GenericColumnInfo<TransactionInfo> {
            public SavingsColumn(bool visible)
                : base(ElementProperties.TRANSACTION_SAVINGS, 80, visible) { }

            protected override string InnerCalculatePresentedString(TransactionInfo item) {
                // A null percentage shows as empty. Otherwise the "0" format rounds to a whole
                // number with no decimals, for example 42.6 shows as "43%".
                return item.SavingPercentage != null ? 
                    string.Format("{0:0}%", item.SavingPercentage) : string.Empty;
            }

            public override ColumnInfo Clone() {
                return new SavingsColumn(Visible) {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }
        #endregion

        #region IIdentityComparer<TransactionInfo>

        public class TransactionInfoIdentityComparer : IIdentityComparer<TransactionInfo> {
            /// <summary>
            /// Two nulls count as the same transaction and a single null never matches; otherwise
            /// TransactionId equality alone decides, whatever the other fields hold.
            /// </summary>
            public bool Equals(TransactionInfo x, TransactionInfo y) {
                if (x == null && y == null) {
                    return true;
                }
                if (x == null || y == null) {
                    return false;
                }
                return x.TransactionId.Equals(y.TransactionId);
            }

            /// <summary>
            /// The hash is the numeric Id of the TransactionId, which agrees with Equals. obj must
            /// not be null here, since no null check is made.
            /// </summary>
            public long GetHashCode(TransactionInfo obj) {
                return (obj.TransactionId.Id);
            }
        }

        #endregion

        #region IContentComparer<TransactionInfo>

        public class TransactionInfoContentComparer : DefaultContentComparer<TransactionInfo> {
            public TransactionInfoContentComparer(IListView<TransactionInfo> view)
                : base(view) { }

            /// <summary>
            /// The hash uses only the TransactionId, so the same transaction hashes alike before
            /// and after its content changes; content equality itself comes from the base comparer.
            /// </summary>
            public override int GetHashCode(TransactionInfo obj) {
                return obj.TransactionId.GetHashCode();
            }
        }

        #endregion

        public class TransactionIdentityExtractor : IIdentityExtractor<TransactionInfo, TransactionId> {
            /// <summary>
            /// Gives the paging model the key for each transaction.
            /// </summary>
            public TransactionId ExtractIdentity(TransactionInfo element) {
                return element.TransactionId;
            }
        }
    }


    /// <summary>
    /// Does the same job for TaskInfo elements, keyed by TaskId.
    /// </summary>
    class TaskIdentityExtractor : IIdentityExtractor<TaskInfo, TaskId> {
        public TaskId ExtractIdentity(TaskInfo element) {
            return element.TaskId;
        }
    }
}
