/*
 * Presents a paged list of containers and can also fetch every container matching the current
 * filters, search and sort order, page by page. The fetch loop checks a volatile flag after each
 * page, so CancelGetAllFilteredContainers called from another thread stops it early and leaves a
 * partial result. SetApplicationFilter replaces the application filter and reloads the view.
 */
using System.Collections.Generic;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using System.Windows.Forms;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class SimpleDeviceListPresenter : SimpleListPresenter<ContainerInfo>, ISimpleDeviceListPresenter, IPresenter
    {

        private readonly ISimpleDeviceListView view;
        /// <summary>
        /// Volatile so the fetch loop reads a cancel set from another thread instead of a cached
        /// value.
        /// </summary>
        private volatile bool cancelGetAllFilteredContainers;

        public SimpleDeviceListPresenter(ISimpleDeviceListView view, IPagingModel<ContainerInfo> pagingModel, Timer timer)
            : base(view, pagingModel, timer)
        {
            this.view = view;
        }

        public void SetApplicationFilter(FilterExpression expression)
        {
            ApplicationFilter = expression;
            RebuildView();
        }

        public bool GetAllFilteredContainers(out IList<ContainerInfo> containers)
        {
            // Reset at the start, so a cancel requested before this call has no effect on it.
            cancelGetAllFilteredContainers = false;

            // Copies the current paging settings but asks for MaxVisiblePageSize items per page;
            // PageIndex starts at its default and is advanced once per page.
            var properties = new ConsolePageProperties
            {
                ApplicationFilter = pagingModel.ApplicationFilter,
                PageSize = MaxVisiblePageSize,
                UserFilter = UserFilter,
                QuickSearch = pagingModel.QuickSearch,
                SortBy = pagingModel.SortBy,
                Order = pagingModel.Order,
                QuickSearchString = pagingModel.QuickSearchString
            };

            var list = new List<ContainerInfo>();
            // The out parameter points to the list being filled, so after a cancel the caller
            // still gets the pages read so far.
            containers = list;

            IQueryPage<ContainerInfo> robj;

            do
            {
                robj = view.GetContainerQuery().NextElements(properties);
                list.AddRange(robj.Elements);
                properties.PageIndex++;

                // Cancel is checked only after a page has been added, so at least one page is
                // always requested; false means the result is partial.
                if (cancelGetAllFilteredContainers)
                {
                    return false;
                }
            } while (robj.NextPageAvailable);

            return true;
        }

        public void CancelGetAllFilteredContainers()
        {
            cancelGetAllFilteredContainers = true;
        }

        /// <summary>
        /// Explicit interface implementation that forwards IPresenter.RebuildView to the inherited
        /// RebuildView.
        /// </summary>
        void IPresenter.RebuildView()
        {
            RebuildView();
        }
    }
}
