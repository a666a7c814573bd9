/*
 * Presenter contract for a simple CVD list with two filter sources: a UserFilter of
 * FiltersControlRows that can be read and replaced, and a FilterExpression set by the application
 * through SetApplicationFilter.
 */
namespace Ralsalia.Management.ClientLogic.Presentation
{
  #region Namespace Imports


    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Views;
    using Ralsalia.Common.Filter;

    using Ralsalia.Management.ClientLogic.Views;
    using Ralsalia.Management.Common;
    using global::Management.ClientCommon.Presenters;
    using Ralsalia.Common.SerializedObjects;
    using global::Management.ClientCommon.Wizards;

    using Common;
  #endregion

    public interface ISimpleCVDListPresenter : IPresenter {
        FiltersControlRows UserFilter { get; set; }
        void SetApplicationFilter(FilterExpression filter);
    }
}
