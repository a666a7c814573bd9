namespace Ralsalia.Management.ClientLogic.Presentation
{
    using System;
    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Presenters;
    using global::Management.ClientCommon.Views;
    using Ralsalia.Common;
    using Ralsalia.Common.Filter;
    using Ralsalia.Management.Common;
    using System.Windows.Forms;
    using Ralsalia.Common.SerializedObjects;

    /// <summary>
    /// A presenter for a simple list of CVDS.
    /// </summary>
    public class SimpleCVDListPresenter : SimpleListPresenter<ManagementCvdInfo>, ISimpleCVDListPresenter
    {
        /// <summary>
        /// The view we manage.
        /// </summary>
        private readonly IListView<ManagementCvdInfo> view;

        /// <summary>
        /// The API to communicate with the Ralsalia management server.
        /// </summary>
        private readonly IManagementApi api;

        /// <summary>
        /// Having the view closed or not.
        /// </summary>
        private bool closed;

        /// <summary>
        /// Initializes a new instance of the <see cref="SimpleCVDListPresenter"/> class.
        /// </summary>
        /// <param name="view">The view.</param>
        /// <param name="api">The API.</param>
        /// <param name="pagingModel">The paging model.</param>
        /// <param name="timer">The timer.</param>
        public SimpleCVDListPresenter(IListView<ManagementCvdInfo> view, IManagementApi api, IPagingModel<ManagementCvdInfo> pagingModel, Timer timer)
            : base(view, pagingModel, timer)
        {
            // The view is kept so the filter event can be detached in Close and filter data sent
            // back.
            this.view = view;
            this.api = api;

            view.RefreshFilterControlDataAction += RefreshFilterControlDataAction;
        }
        
        /// <summary>
        /// Closes the presenter and views that wish to be closed with it.
        /// </summary>
        public override void Close()
        {
            // Set before detaching so async directory lookups that finish later skip updating a
            // view that is closing.
            this.closed = true;
            this.view.RefreshFilterControlDataAction -= RefreshFilterControlDataAction;
            base.Close();
        }

        /// <summary>
        /// Refreshes the data for the specified description in the filter context menu.
        /// </summary>
        /// <param name="elementProperty">The element property.</param>
        /// <param name="fd">The expression description for which the data is needed.</param>
        /// <param name="sender">The sender for the data, will be returned when this data is set on the view.</param>
        private void RefreshFilterControlDataAction(ElementProperties elementProperty, FilterDescription fd, object sender)
        {
            // Groups, organizational units and domains each need one directory lookup from the
            // server; results are delivered only while the presenter is still open.
            if (elementProperty.Equals(ElementProperties.CVD_CONTAINER_AD_GROUP_NAME))
            {
                this.ASyncInvoke<AdData>(() => this.api.ListAdData(), data =>
                {
                    if (!this.closed)
                    {
                        this.view.SetFilterControlData(elementProperty, fd, data.GetGroupNames(), sender);
                    }
                });
                return;
            }

            if (elementProperty.Equals(ElementProperties.CVD_CONTAINER_AD_ORGANIZATIONAL_UNIT_NAME))
            {
                this.ASyncInvoke<AdData>(() => this.api.ListAdData(), data =>
                {
                    if (!this.closed)
                    {
                        this.view.SetFilterControlData(elementProperty, fd, data.GetOrganizationalUnitNames(), sender);
                    }
                });
                return;
            }


            if (elementProperty.Equals(ElementProperties.CVD_CONTAINER_AD_DOMAIN_NAME))
            {
                this.ASyncInvoke<AdData>(() => this.api.ListAdData(), data =>
                {
                    if (!this.closed)
                    {
                        this.view.SetFilterControlData(elementProperty, fd, data.Domains, sender);
                    }
                });
                return;
            }


            // Properties without server-side values get null, so the view still receives a reply
            // for every request.
            view.SetFilterControlData(elementProperty, fd, null, sender);
        }

        /// <summary>
        /// Sets the application filter for list.
        /// </summary>
        /// <param name="filter">The filter.</param>
        public void SetApplicationFilter(FilterExpression filter)
        {
            // The new filter takes effect only after the list is rebuilt.
            ApplicationFilter = filter;
            RebuildView();
        }

        /// <summary>
        /// Explicit interface implementation so callers holding an IPresenter reach the base class
        /// rebuild.
        /// </summary>
        void IPresenter.RebuildView()
        {
            RebuildView();
        }
    }
}
