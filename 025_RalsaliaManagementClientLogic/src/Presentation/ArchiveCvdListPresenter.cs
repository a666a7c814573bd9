/*
 * Presenter for the list of archived CVDs that adds an un-archive command to the shared CVD list
 * behaviour. Un-archiving opens a rebase wizard captioned as assigning a device, and the wizard's
 * navigation requests go to this view. The view handler is attached in the constructor and
 * detached in Close.
 */
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Ralsalia.Common;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;
using System.Windows.Forms;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class ArchiveCvdListPresenter : BaseCvdListPresenter
    {
        private IArchiveCVDListView archiveView;
        private readonly IManagementApi api;

        public ArchiveCvdListPresenter(IArchiveCVDListView view, IManagementApi api, IPagingModel<ManagementCvdInfo> pagingModel, Timer timer)
            : base(view, api, pagingModel, timer)
        {
            archiveView = view;
            this.api = api;
            archiveView.UnArchiveAction += UnArchiveAction;
        }

        public override void Close()
        {
            archiveView.UnArchiveAction -= UnArchiveAction;
            // The view is detached and released before the base presenter closes, so no un-archive
            // request can reach this presenter afterwards.
            archiveView = null;
            base.Close();
        }

        private void UnArchiveAction(ManagementCvdInfo cvd)
        {
            // Each request opens a new wizard for the chosen CVD.
            var presenter = ClientEnvironment.CreateRebaseWizardPresenter(Snapin, api, serverIP, cvd);
            presenter.SetCaption(ManagementStrings.AssignADevice());
            presenter.GoToView += archiveView.GoToView;
            presenter.Show();
        }

        protected override ICvdHistoryWindowPresenter CreateCvdHistoryPresenter(ManagementCvdInfo selectedCvd)
        {
            // Unlike the base version, this passes the CVD's own Reference value in place of a
            // fixed false.
            return ClientEnvironment.CreateCvdHistoryPresenter(Snapin, serverIP, api, selectedCvd, selectedCvd.Reference);
        }

        protected override bool ShowAllProperties()
        {
            // Returns false, so the properties window is not asked to show all properties for
            // archived CVDs.
            return false;
        }
    }
}
