/*
 * Presenter for volumes listed with their CVD counts, passing its view, paging model and timer
 * unchanged to the generic paged list presenter.
 */
using System.Windows.Forms;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class SimpleVolumeListPresenter : SimpleListPresenter<VolumeWithCvdCount>
    {
        public SimpleVolumeListPresenter(IListView<VolumeWithCvdCount> view, IPagingModel<VolumeWithCvdCount> pagingModel,
            Timer timer) : base(view, pagingModel, timer)
        {
        }
    }
}
