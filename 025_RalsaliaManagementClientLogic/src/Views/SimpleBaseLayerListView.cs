/*
 * Two list views narrow the shared base-image list to one layer type each: one keeps entries whose
 * layer type equals LayerType.Base, and the other keeps entries whose type equals LayerType.App.
 */
using Management.ClientCommon.Presenters;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class SimpleBaseLayerListView : SimpleBiListView
    {
        public override IPresenter OnInitialize()
        {
            // The filter is assigned before the base call, so it is already set when
            // SimpleBiListView initializes and builds its presenter.
            DefaultApplicationFilter = FilterExpressions.And(
                new FilterDescription(ElementProperties.BASE_IMAGE_LAYER_TYPE, QueryFilterOperator.Eq, (int)LayerType.Base));
            return base.OnInitialize();
        }
    }

    public class SimpleAppLayerListView : SimpleBiListView
    {
        public override IPresenter OnInitialize()
        {
            DefaultApplicationFilter = FilterExpressions.And(
                new FilterDescription(ElementProperties.BASE_IMAGE_LAYER_TYPE, QueryFilterOperator.Eq, (int)LayerType.App));
            return base.OnInitialize();
        }
    }
}
