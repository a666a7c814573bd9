/*
 * Contract for setting up a list subview inside a container control, returning it as the requested
 * interface and handing back its presenter through an out parameter.
 */
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;

namespace Management.ClientCommon
{
    public interface IInitSubviewStrategy
    {
        /// <summary>
        /// The constraints let an implementation construct TListView directly and return it as
        /// TInterface.
        /// </summary>
        TInterface InitSubView<TListView, TInterface, TItemType>(IContainerControl control,
            out IPresenter presenter, IManagementSnapin snapin, string serverIP)
            where TListView : IListView<TItemType>, TInterface, new()
            where TItemType : class;

        TInterface InitSubViewNoShow<TListView, TInterface, TItemType>(IContainerControl control, out IPresenter presenter, IManagementSnapin snapin, string serverIP) 
            where TListView : IListView<TItemType>, TInterface, new() 
            where TItemType : class;

    }
}
