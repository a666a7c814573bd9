/*
 * Builds the device list shown inside an edit-collection window, for collections that carry a
 * filter. InitCollectionPresenter creates the list view in the window's list control without
 * showing it, turns the collection's filter into filter-control rows, gives those rows to both the
 * presenter and the view, and only then shows the view.
 */
using Ralsalia.Common;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    #region CollectionListHelper

    public class CollectionListHelper
    {
        #region Constructors

        public CollectionListHelper(string serverIP, IManagementSnapin snapin)
        {
            this.serverIP = serverIP;
            this.snapin = snapin;
        }
        #endregion Constructors

        #region Public Methods

        public IPresenter InitCollectionPresenter(CollectionInfo collection, 
            IAddCollectionWindow editCollectionWindow)
        {
            //no filter, editing personal cvds
            if (collection.Filter == null)
            {
                // A collection without a filter gets no list presenter, so callers must handle a
                // null result.
                return null;
            }

            IPresenter cvdListPresenter;
            // The view is created in CVDListControl and its presenter comes back through the out
            // parameter.
            var filterView = ClientEnvironment.InitSubviewStrategy()
                .InitSubViewNoShow<SimpleCvdListView, ISimpleCVDListView, ManagementCvdInfo>(
                    editCollectionWindow.CVDListControl, out cvdListPresenter, snapin, serverIP);

            var userFilter = FilterHelper.GetFiltersControlRows(collection.Filter);
            // The cast throws if the subview strategy returns a presenter of any other type.
            var cvdsCollectionPresenter = (SimpleCVDListPresenter)cvdListPresenter;
            cvdsCollectionPresenter.UserFilter = userFilter;
            filterView.InitFilterControl(userFilter);
            // OnShow is called only after the presenter and the filter control both hold the same
            // rows.
            filterView.OnShow();

            return cvdListPresenter;
        }
        #endregion Public Methods

        #region Members

        private readonly string serverIP;
        private readonly IManagementSnapin snapin;
        #endregion Members

    }

    #endregion CollectionListHelper
}
