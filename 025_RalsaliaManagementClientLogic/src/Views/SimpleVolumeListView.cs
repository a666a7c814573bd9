/*
 * Lists volumes with their CVD counts in five default columns, sorted by name by default. During
 * OnInitialize it narrows the listing with an application filter on the page properties. It then
 * builds a paging model over a volumes query and gives it to a SimpleVolumeListPresenter with a
 * new timer. AllowBlocked decides whether a user-state condition is added to the filter. It is
 * read only during OnInitialize, so it must be set before that call to have any effect.
 */
namespace Ralsalia.Management.ClientLogic.Views
{
    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Presenters;
    using global::Management.ClientCommon.Views;
    using Presentation;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using Ralsalia.Common;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;

    public class SimpleVolumeListView : SimpleListView<VolumeWithCvdCount>, ISimpleVolumeListView
    {
        private readonly IList<ColumnInfo> defaultColumns = new List<ColumnInfo>
                                                                {
                                                                    new VolumeListView.NameColumn { Size = 80 },
                                                                    new VolumeListView.PathColumn { Size = 150 },
                                                                    new VolumeListView.CapacityColumn { Size = 100 },
                                                                    new VolumeListView.FreeSpaceColumn { Size = 100 },
                                                                    new VolumeListView.CVDCountColumn { Size = 100 },
                                                                };

        /// <summary>
        /// Gets or sets a value indicating whether blocked volumes are listed as well.
        /// </summary>
        /// <value> 
        ///   <c>true</c> if [allow blocked]; otherwise, <c>false</c>.
        /// </value>
        public bool AllowBlocked { get; set; }

        /// <summary>
        /// Gets the default columns.
        /// </summary>
        /// <value>The default columns.</value>
        protected override IList<ColumnInfo> DefaultColumns
        {
            get
            {
                return this.defaultColumns;
            }
        }

        public override IPresenter OnInitialize()
        {
            this.DefaultSortBy = new VolumeListView.NameColumn().SortProperty;
            base.OnInitialize();
            // This assignment replaces any application filter already on the page properties with
            // one that keeps only rows whose volume type equals 0.
            this.PageProperties.ApplicationFilter =
                FilterExpressions.And(new FilterDescription(ElementProperties.VOLUME_VOLUME_TYPE, QueryFilterOperator.Eq, 0));
            // With AllowBlocked false the filter becomes volume type = 0 AND user state = 0; with
            // it true only the volume type condition applies.
            if (!this.AllowBlocked)
            {
                this.PageProperties.ApplicationFilter = FilterExpressions.And(
                    new[] { new FilterDescription(ElementProperties.VOLUME_USER_STATE, QueryFilterOperator.Eq, 0) },
                    new[] { this.PageProperties.ApplicationFilter });
            }

            // The volumes query is created inline and not kept in a field, and the identity and
            // content comparers come from VolumeListView; the content comparer is given this view.
            var domainModel = new PagingModel<VolumeWithCvdCount, int>(
                this.SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateVolumesQuery(),
                this.PageProperties,
                new VolumeListView.VolumeIdentityComparer(),
                new VolumeListView.VolumeContentComparer(this),
                new VolumeIdentityExtractor(),
                new ReflectionObjectCopier<VolumeWithCvdCount>());

            return new SimpleVolumeListPresenter(this, domainModel, new Timer());
        }
    }
}
