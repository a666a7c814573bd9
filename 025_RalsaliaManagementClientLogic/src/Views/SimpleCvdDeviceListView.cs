/*
 * Builds the CVD device list view: its default columns, its default sort, a filter that hides CVDs
 * whose machine version equals ImageVersion.DefaultVersion, and a paging model keyed by PvdId over
 * the management API's CVD query. The columns, sort and filter are all set before the base
 * initialization runs, and the paging model is built afterwards from PageProperties. The resulting
 * SimpleCVDListPresenter receives the view, the management API for the current server, the paging
 * model and a new WinForms timer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.ClientLogic.Helper;
using Management.ClientCommon;
using Management.ClientCommon.Windows;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class SimpleCvdDeviceListView : SimpleListView<ManagementCvdInfo>, ISimpleCVDListView
    {
        /// <summary>
        /// The list starts empty and is filled only inside OnInitialize, so DefaultColumns returns
        /// an empty list before that call.
        /// </summary>
        private readonly IList<ColumnInfo> defaultColumns = new List<ColumnInfo>();

        protected override IList<ColumnInfo> DefaultColumns
        {
            get { return defaultColumns; }
        }

        public override IPresenter OnInitialize()
        {
            // Columns are appended in display order, before base.OnInitialize runs, so the whole
            // set is in the list when the base executes.
            defaultColumns.Add(new CVDListViewBase.IdColumn
            {
                Size = 120
            });
            defaultColumns.Add(new CVDListViewBase.NameColumn(true)
            {
                Size = 100
            });
            defaultColumns.Add(new CVDListViewBase.DeviceUserNameColumn(true)
            {
                Size = 120
            });
            defaultColumns.Add(new CVDListViewBase.DeviceVendorColumn(true)
            {
                Size = 80
            });
            defaultColumns.Add(new CVDListViewBase.DeviceModelColumn(true)
            {
                Size = 80
            });
            defaultColumns.Add(new CVDListViewBase.DeviceOsColumn(true)
            {
                Size = 80
            });
            defaultColumns.Add(new CVDListViewBase.OsLicenseColumn(true)
            {
                Size = 80
            });
            defaultColumns.Add(new CVDListViewBase.DeviceLaptopColumn(true)
            {
                Size = 80
            });
            defaultColumns.Add(new CVDListViewBase.ActualBIColumn(true)
            {
                Size = 100
            });
            defaultColumns.Add(new CVDListViewBase.SizeColumn(true)
            {
                Size = 100
            });

            // The comment column gets no explicit Size, so it keeps whatever width its constructor
            // sets.
            defaultColumns.Add(new CVDListViewBase.CommentColumn(true));

            DefaultSortBy = new CVDListViewBase.IdColumn().SortProperty;
            // Neq against ImageVersion.DefaultVersion drops every CVD whose machine version is the
            // default one, and all others pass.
            DefaultApplicationFilter =
                    FilterExpressions.And(new FilterDescription(ElementProperties.CVD_MACHINE_VERSION,
                                                        QueryFilterOperator.Neq,
                                                        ImageVersion.DefaultVersion));

            base.OnInitialize();

            var pagingManager = new PagingModel<ManagementCvdInfo, PvdId>(SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateCVDsQuery(), PageProperties,
                                                                           new CVDListViewBase.ManagementCvdInfoIdentityComparer(),
                                                                           new CVDListViewBase.ManagementCvdInfoContentComparer(this),
                                                                           new ManagementCvdIdentityExtractor(),
                                                                           new ReflectionObjectCopier<ManagementCvdInfo>());
            // Unlike the BI list presenter, this presenter also receives the management API for
            // the current server.
            return new SimpleCVDListPresenter(this, SnapIn.ManagementApi(ViewEnvironment.ServerIP), pagingManager, new System.Windows.Forms.Timer());
        }
    }
}
