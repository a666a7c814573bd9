/*
 * Presenter contract for a simple BI list that extends IPresenter with a FilterExpression setter
 * and a LayerType selector, so one presenter can be narrowed both by a query and by layer type.
 */
namespace Ralsalia.Management.ClientLogic.Presentation
{
  #region Namespace Imports


    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Presenters;
    using global::Management.ClientCommon.Views;

    using Ralsalia.Common;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.Resources;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.ClientLogic.Views;
    using Ralsalia.Management.Common;

  #endregion

    public interface ISimpleBiListPresenter : IPresenter {
        void SetFilter(FilterExpression filter);
        void SetLayerType(LayerType type);
    }
}
