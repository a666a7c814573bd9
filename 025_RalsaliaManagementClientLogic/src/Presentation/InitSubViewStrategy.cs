/*
 * Creates a list view of a requested type inside a given container control, bound to a snap-in and
 * server address, and returns it typed as the caller's interface. Both public methods share one
 * private builder that also returns, through an out parameter, the presenter produced by the
 * view's initialization.
 */
namespace Ralsalia.Management.ClientLogic.Presentation
{
    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Presenters;
    using global::Management.ClientCommon.Views;

    /// <summary>
    /// Builds a list view inside a dialog's container control, in the order the dialog builders
    /// use: environment, container, initialize, then show.
    /// </summary>
    public class InitSubViewStrategy : IInitSubviewStrategy
    {
        public TInterface InitSubView<TListView, TInterface, TItemType>(IContainerControl control,
            out IPresenter presenter, IManagementSnapin snapin, string serverIP)
            where TListView : IListView<TItemType>, TInterface, new()
            where TItemType : class
        {
            TListView view = CreateView<TListView, TItemType>(control, out presenter, snapin, serverIP);
            // Showing runs only after OnInitialize has produced the presenter, so the view is
            // shown fully set up.
            view.OnShow();
            return view;
        }

        /// <summary>
        /// Same build as InitSubView, but OnShow is left for the caller to invoke later.
        /// </summary>
        public TInterface InitSubViewNoShow<TListView, TInterface, TItemType>(IContainerControl control,
            out IPresenter presenter, IManagementSnapin snapin, string serverIP)
            where TListView : IListView<TItemType>, TInterface, new()
            where TItemType : class
        {
            return CreateView<TListView, TItemType>(control, out presenter, snapin, serverIP);
        }

        private static TListView CreateView<TListView, TItemType>(IContainerControl control,
            out IPresenter presenter, IManagementSnapin snapin, string serverIP)
            where TListView : IListView<TItemType>, new()
            where TItemType : class
        {
            var environment = new DialogListViewEnvironment { Snapin = snapin, ServerIP = serverIP };
            var view = new TListView { ViewEnvironment = environment };
            // The container control is attached after the environment is assigned to the view but
            // before OnInitialize, which is the first call that can rely on it.
            environment.ContainerControl = control;
            presenter = view.OnInitialize();
            return view;
        }
    }
}
