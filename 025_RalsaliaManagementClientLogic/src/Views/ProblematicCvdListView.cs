/*
 * Builds the presenter for a CVD list whose rows come from the server's problematic-CVDs query,
 * reusing the shared CVD list columns and comparers. InitView sets the default sort, wraps the
 * query in a paging model, and hands that model to a CvdListPresenter.
 */
namespace Ralsalia.Management.ClientLogic.Views
{
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.ClientLogic.Presentation;
    using Ralsalia.Management.Common;
    using System.Windows.Forms;

    /// <summary>
    /// A list view which displays a particular selection of CVDs based on the implementation in <seealso cref="CvdListPresenter"/>
    /// </summary>
    public class ProblematicCvdListView : CVDListView
    {
        /// <summary>
        /// Initializes this instance.
        /// </summary>
        protected override AbstractPresenter InitView()
        {
            // Sorting defaults to the same Id column that the shared CVD list columns use.
            this.DefaultSortBy = new CVDListViewBase.IdColumn().SortProperty;

            // The model is keyed by PvdId through the identity comparer and extractor, and the
            // content comparer is given this view.
            PagingModel<ManagementCvdInfo, PvdId> model = new PagingModel<ManagementCvdInfo, PvdId>(
                SnapIn.ManagementApi(this.ViewEnvironment.ServerIP).CreateProblematicCvdsQuery(),
                this.PageProperties,
                new CVDListViewBase.ManagementCvdInfoIdentityComparer(), 
                new CVDListViewBase.ManagementCvdInfoContentComparer(this), 
                new ManagementCvdIdentityExtractor(),
                new ReflectionObjectCopier<ManagementCvdInfo>());

            // The presenter gets the same server's ManagementApi, the model, a new Timer and the
            // client file services.
            return new CvdListPresenter(
                this, 
                SnapIn.ManagementApi(this.ViewEnvironment.ServerIP),
                model,
                new Timer(), 
                global::Management.ClientCommon.ClientEnvironment.GetFileServices());
        }
    }
}
