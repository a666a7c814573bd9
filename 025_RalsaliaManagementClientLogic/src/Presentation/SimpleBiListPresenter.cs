/*
 * Base image list presenter that can narrow its paged list to one layer type by replacing the
 * application filter and rebuilding the view.
 */
using System.Windows.Forms;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class SimpleBiListPresenter : SimpleListPresenter<BaseImageInfo>, ISimpleBiListPresenter
    {
        public SimpleBiListPresenter(IListView<BaseImageInfo> view, IPagingModel<BaseImageInfo> pagingModel,
            Timer timer) : base(view, pagingModel, timer)
        {
        }

        public void SetFilter(FilterExpression filter)
        {
            ApplicationFilter = filter;
            RebuildView();
        }

        public void SetLayerType(LayerType type)
        {
            // An And over one condition: the layer type property equals the enum's integer value,
            // so LayerType.App keeps only app layers.
            var filterExpression =
                FilterExpressions.And(new FilterDescription(ElementProperties.BASE_IMAGE_LAYER_TYPE, QueryFilterOperator.Eq,
                    (int)type));

            SetFilter(filterExpression);
        }

        /// <summary>
        /// Lets callers holding only an IPresenter reach the inherited rebuild.
        /// </summary>
        void IPresenter.RebuildView()
        {
            RebuildView();
        }
    }
}
