/*
 * Shared base for simple CVD lists whose rows come from a query that each subclass supplies
 * through CreateDomainQuery. OnInitialize fills the column list, sets the Id column as the default
 * sort and runs base initialization. It then subscribes to the filter control's refresh event and
 * wraps the subclass query in a paging model handed to a SimpleCVDListPresenter. Close removes
 * that same subscription before base cleanup, so the two calls pair up. The defaultColumns list is
 * visible to subclasses, which can also override AddColumns to change what is added.
 */
namespace Ralsalia.Management.ClientLogic.Views
{
    using System.Collections.Generic;
    using Common;
    using Ralsalia.Common.Filter;
    using global::Management.ClientCommon.Domain;
    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Presenters;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.ClientLogic.Presentation;
    using Ralsalia.Management.Common;
    using System.Windows.Forms;
    
    /// <summary>
    /// Base class for <see cref="SimpleCvdListView"/> and <see cref="SimpleAssignedAndArchivedCvdsListView"/> 
    /// </summary>
    public abstract class SimpleCvdListViewBase : SimpleListView<ManagementCvdInfo>, ISimpleCVDListView
    {
        /// <summary>
        /// The default columns of the view.
        /// </summary>
        protected readonly IList<ColumnInfo> defaultColumns = new List<ColumnInfo>();

        /// <summary>
        /// Creates the domain query.
        /// </summary>
        /// <returns>The domain query that represents this list view contents</returns>
        protected abstract IDomainQuery<ManagementCvdInfo, PvdId> CreateDomainQuery();

        /// <summary>
        /// Gets the default columns of the view.
        /// </summary>
        /// <value>The default columns.</value>
        protected override IList<ColumnInfo> DefaultColumns
        {
            get 
            {
                // Returns the field itself, not a copy, so anything AddColumns appended is seen
                // here.
                return this.defaultColumns; 
            }
        }

        /// <summary>
        /// The logical component must call this method to allow initializing the logic.
        /// </summary>
        public override IPresenter OnInitialize()
        {
            // Columns are added ahead of base initialization; AddColumns appends to defaultColumns
            // and never clears it.
            AddColumns();

            // The default sort is the CVD Id column's sort property, set before base.OnInitialize
            // runs.
            this.DefaultSortBy = new CVDListViewBase.IdColumn().SortProperty;

            // The base call's return value is dropped; this method returns its own presenter
            // below.
            base.OnInitialize();

            // Close detaches this same handler, so each OnInitialize is meant to be matched by one
            // Close.
            this.dataListControl.EditFiltersControl.RefreshFilterControlData += this.RefreshFilterControlData;

            // The subclass's query feeds a model keyed by PvdId, using the identity and content
            // comparers from CVDListViewBase; the content comparer receives this view.
            PagingModel<ManagementCvdInfo, PvdId> model = new PagingModel<ManagementCvdInfo, PvdId>(
                this.CreateDomainQuery(),
                this.PageProperties,
                new CVDListViewBase.ManagementCvdInfoIdentityComparer(),
                new CVDListViewBase.ManagementCvdInfoContentComparer(this),
                new ManagementCvdIdentityExtractor(),
                new ReflectionObjectCopier<ManagementCvdInfo>());

            // Each initialization creates a new Timer for the presenter, along with the server's
            // ManagementApi and the model.
            return new SimpleCVDListPresenter(
                this,
                SnapIn.ManagementApi(this.ViewEnvironment.ServerIP),
                model,
                new Timer());
        }

        /// <summary>
        /// Adds the default columns.
        /// </summary>
        protected virtual void AddColumns()
        {
            // The Id column is 80 wide and is also the column used for the default sort.
            this.defaultColumns.Add(new CVDListViewBase.IdColumn() { Size = 80 });

            this.defaultColumns.Add(new CVDListViewBase.NameColumn(true) { Size = 100 });

            this.defaultColumns.Add(new CVDListViewBase.DeviceUserNameColumn(true) { Size = 120 });

            // PolicyColumn is the one column in this first group built with false, between columns
            // built with true.
            this.defaultColumns.Add(new CVDListViewBase.PolicyColumn(false) { Size = 100 });

            this.defaultColumns.Add(new CVDListViewBase.ActualBIColumn(true) { Size = 100 });

            this.defaultColumns.Add(new CVDListViewBase.DeviceVendorColumn(true) { Size = 100 });

            this.defaultColumns.Add(new CVDListViewBase.DeviceModelColumn(true) { Size = 100 });

            this.defaultColumns.Add(new CVDListViewBase.DeviceOsColumn(true) { Size = 100 });

            this.defaultColumns.Add(new CVDListViewBase.OsLicenseColumn(true) { Size = 80 });

            this.defaultColumns.Add(new CVDListViewBase.DeviceLaptopColumn(true) { Size = 100 });

            this.defaultColumns.Add(new CVDListViewBase.SizeColumn(true) { Size = 80 });

            // From here on, each column passes false to its constructor and keeps its own default
            // Size.
            this.defaultColumns.Add(new CVDListViewBase.CVDAlarmColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.DeviceConnectedColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.DeviceClientStatusColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.DeviceOperationProgressColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.UploadTimeColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.ComplianceColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.DeviceUploadTotalByteCountColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.DeviceUploadTotalByteDoneColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.DeviceDownloadTotalByteCountColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.DeviceDownloadTotalByteDoneColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.DeviceUploadTotalFileCountColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.DeviceUploadTotalFileDoneColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.DeviceDownloadTotalFileCountColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.DeviceDownloadTotalFileDoneColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.DeviceLastDownloadTimeColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.DeviceConnectTimeColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.MachineVersionColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.FileCountColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.DeviceVersionColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.BuildVersionColumn(false));

            this.defaultColumns.Add(new CVDListViewBase.DeviceProxyColumn(false));

            // VolumeColumn is the only column here built with two arguments.
            this.defaultColumns.Add(new CVDListViewBase.VolumeColumn(false, true));

            // CommentColumn is added last and is built with true, unlike the columns just before
            // it.
            this.defaultColumns.Add(new CVDListViewBase.CommentColumn(true));
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public override void Close()
        {
            // Removes the handler added in OnInitialize before base.Close runs.
            this.dataListControl.EditFiltersControl.RefreshFilterControlData -= this.RefreshFilterControlData;
            
            base.Close();            
        }   
    }
}
