using Management.ClientCommon.Presenters;
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class SimpleBaseLayerListView : SimpleBiListView
    {
        public override IPresenter OnInitialize()
        {
            // Set before base.OnInitialize so the base image list starts already limited to base
            // layers.
            DefaultApplicationFilter = FilterExpressions.Single(
                new FilterDescription(ElementProperties.VersionType, QueryFilterOperator.Eq, (int)VersionType.BaseLayer));
            return base.OnInitialize();
        }
    }

    public class SimpleAppLayerListView : SimpleBiListView
    {
        public override IPresenter OnInitialize()
        {
            // Same pattern as the base layer list, limited to application layers.
            DefaultApplicationFilter = FilterExpressions.Single(
                new FilterDescription(ElementProperties.VersionType, QueryFilterOperator.Eq, (int)VersionType.AppLayer));
            return base.OnInitialize();
        }
    }
}
