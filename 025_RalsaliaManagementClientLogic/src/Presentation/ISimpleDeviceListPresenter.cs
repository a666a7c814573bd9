/*
 * Presenter contract for a simple device list that keeps a user filter apart from an application
 * filter. GetAllFilteredContainers returns a bool and hands the containers back through an out
 * parameter, and it has a paired cancel call.
 */
namespace Ralsalia.Management.ClientLogic.Presentation {
  #region Namespace Imports

    using System.Collections.Generic;

    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Presenters;
    using global::Management.ClientCommon.Views;

    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.ClientLogic.Views;
    using Ralsalia.Management.Common;
  #endregion

    public interface ISimpleDeviceListPresenter : IPresenter {
        FiltersControlRows UserFilter { get; set; }
        void SetApplicationFilter(FilterExpression expression);
        bool GetAllFilteredContainers(out IList<ContainerInfo> containers);
        void CancelGetAllFilteredContainers();
    }
}
