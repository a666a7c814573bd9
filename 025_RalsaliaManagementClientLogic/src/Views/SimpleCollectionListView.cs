/*
 * Lists collections in a simple paged view with id, description and CVD-count columns, reusing the
 * column and comparer types nested in CollectionListView. OnInitialize sets the default sort, runs
 * the base setup, builds a paging model over the server's collection query and returns a
 * SimpleCollectionListPresenter bound to this view. Rows are matched and tracked by CollectionId.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class SimpleCollectionListView : SimpleListView<CollectionInfo>, ISimpleCollectionListView
    {
        #region fields

        /// <summary>
        /// Each Size set here is assigned after its column's constructor runs, replacing any size
        /// the constructor gave.
        /// </summary>
        private readonly IList<ColumnInfo> defaultColumns = new List<ColumnInfo>
                                                            {
                                                                new CollectionListView.IdColumn {Size = 160},
                                                                new CollectionListView.DescriptionColumn {Size = 250},
                                                                new CollectionListView.NumOfCVDsColumn {Size = 160},
                                                            };

        #endregion

        #region SimpleListView<CollectionInfo> Members

        protected override IList<ColumnInfo> DefaultColumns
        {
            get { return this.defaultColumns; }
        }

        public override IPresenter OnInitialize()
        {
            // Sorting by collection id is set before base.OnInitialize, so the default sort is in
            // place when that call runs.
            this.DefaultSortBy = new CollectionListView.IdColumn().SortProperty;
            base.OnInitialize();

            // The query comes from the server at the view's ServerIP. The comparers and the
            // CollectionIdentityExtractor key every row on its CollectionId.
            var model =
                new PagingModel<CollectionInfo, CollectionId>(
                    SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateCollectionQuery(),
                    this.PageProperties, new CollectionListView.CollectionInfoIdentityComparer(),
                    new CollectionListView.CollectionInfoContentComparer(this), new CollectionIdentityExtractor(),
                    new ReflectionObjectCopier<CollectionInfo>());

            // Unlike the BI rules list, this presenter is not given the management API, only the
            // view, the model and a new Timer.
            return new SimpleCollectionListPresenter(this, model, new Timer());
        }

        #endregion
    }
}
