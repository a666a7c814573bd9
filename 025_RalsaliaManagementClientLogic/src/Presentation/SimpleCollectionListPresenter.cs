/*
 * Collection list presenter that adds nothing of its own; its view, paging model and timer go
 * unchanged to the generic paged list presenter.
 */
using System.Windows.Forms;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class SimpleCollectionListPresenter : SimpleListPresenter<CollectionInfo>
    {
        public SimpleCollectionListPresenter(IListView<CollectionInfo> view, IPagingModel<CollectionInfo> pagingModel,
            Timer timer) : base(view, pagingModel, timer)
        {
        }
    }
}
