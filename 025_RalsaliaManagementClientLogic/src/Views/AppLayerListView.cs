/*
 * Shows only layers whose base-image layer type equals 1, by setting the default application
 * filter before the shared layer-list initialization runs.
 */
using System;
using System.Linq;
using System.Windows.Forms;

using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Controllers;
using Ralsalia.Management.Common;
using ManagementStrings = Ralsalia.Common.ManagementStrings;
using Action = System.Action;

namespace Ralsalia.Management.ClientLogic.Views
{
    [ViewRepresentation(typeof(BaseImageInfo))]
    public class AppLayerListView : LayerListView
    {
        public override global::Management.ClientCommon.Presenters.IPresenter OnInitialize()
        {
            // The filter is assigned first so that it is already set when base.OnInitialize builds
            // the presenter.
            DefaultApplicationFilter = FilterExpressions.And(
                   new FilterDescription(ElementProperties.BASE_IMAGE_LAYER_TYPE, QueryFilterOperator.Eq, 1));
            
            return base.OnInitialize();
        }
    }
}
