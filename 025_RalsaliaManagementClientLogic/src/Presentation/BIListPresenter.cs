/*
 * Runs the list of base image layers and turns the view's user actions into management API calls.
 * The constructor subscribes one handler per view event and Close removes the same handlers before
 * the base class closes. Most handlers open a dialog, window or wizard from ClientEnvironment.
 * Server work runs through ASyncInvoke, and a success callback then closes the related window and
 * calls RebuildView to refresh the list.
 */
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using System.Collections.Generic;
using System.ServiceModel;
using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class BIListPresenter : SimpleListPresenter<BaseImageInfo>
    {
        /// <summary>
        /// Used for every server call, and passed on to the properties, upgrade and reference
        /// wizard presenters.
        /// </summary>
        private readonly IManagementApi api;
        /// <summary>
        /// Kept with its layer-specific type, because the layer action events and
        /// CreateEditBiWindow are not reached through the base class.
        /// </summary>
        private readonly ILayerListView view;

        public BIListPresenter(ILayerListView view, IManagementApi api, IPagingModel<BaseImageInfo> pagingModel, Timer timer)
            : base(view, pagingModel, timer)
        {
            this.api = api;
            this.view = view;

            view.RemoveAction += RemoveBI;
            view.EditBiInfoAction += EditUpdateBiInfo;
            view.ShowBiInfoAction += ShowBiInfo;
            view.UpgradeAction += UpgradeAllToThis;
            view.CreateReferenceCvdFromBI += CreateReferenceCvdFromBI;
            view.ProgramFileDiffAction += ProgramFileDiff;
            view.GoToBIAssignments += ShowBIAssignments;
        }

        public override void Close()
        {
            // Removes exactly the handlers added in the constructor, so a closed presenter no
            // longer reacts to view events.
            view.RemoveAction -= RemoveBI;
            view.EditBiInfoAction -= EditUpdateBiInfo;
            view.ShowBiInfoAction -= ShowBiInfo;
            view.UpgradeAction -= UpgradeAllToThis;
            view.CreateReferenceCvdFromBI -= CreateReferenceCvdFromBI;
            view.ProgramFileDiffAction -= ProgramFileDiff;
            view.GoToBIAssignments -= ShowBIAssignments;
            base.Close();
        }

        private void ShowBIAssignments(BaseImageInfo baseImageInfo)
        {
            // The chosen layer is stored in the view request arguments for this server before the
            // navigation to the Assignments node.
            Snapin.GetViewRequestArgs(view.ViewEnvironment.ServerIP).BaseImageInfo = baseImageInfo;
            view.ViewEnvironment.GoToNode(NodeType.Assignments);
        }

        private void ProgramFileDiff(IList<BaseImageInfo> baseImageInfos)
        {
            // The selection list is filtered to the layer type of the first selected item, so the
            // list must hold at least one element.
            FilterExpression tagsFilterExpression = FilterExpressions.And(
                new FilterDescription(ElementProperties.BASE_IMAGE_LAYER_TYPE, QueryFilterOperator.Eq, (int) baseImageInfos[0].LayerType));

            // The identifiers are collected before the dialog opens; they are what the chosen
            // layer is compared against.
            IList<ImageIdentifier> identifiers = GetIds(baseImageInfos);
            ISimpleListSelectionWindowPresenter<BaseImageInfo> assignBIFormPresenter =
                ClientEnvironment.CreateBISelectionListPresenter(Snapin, serverIP, tagsFilterExpression);

            // If the dialog is cancelled, the presenter is closed and no diff is requested.
            if (!assignBIFormPresenter.ShowDialog())
            {
                assignBIFormPresenter.Close();
                return;
            }
            BaseImageInfo bi = assignBIFormPresenter.SelectedObject;

            // The selection presenter stays open until the call ends, and both callbacks close it.
            // On success the returned data is opened as an HTML file; on failure the error is
            // thrown again after closing.
            ASyncInvoke(() => api.ProgramFileBIDiff(bi.BiIdentifier, identifiers),
                data =>
                {
                    assignBIFormPresenter.Close();
                    ClientEnvironment.GetFileServices().OpenHtmlFile(data);
                },
                error =>
                {
                    assignBIFormPresenter.Close();
                    throw error;
                });
        }

        private void ShowBiInfo(BaseImageInfo info)
        {
            IBIPropertiesPresenter presenter = ClientEnvironment.CreateBIPropertiesPresenter(Snapin, serverIP, api,
                info);
            presenter.Show();
        }

        private void RemoveBI(IList<BaseImageInfo> selected)
        {
            // Counts the selected layers that still have a nonzero NumOfCvds.
            int nonAssignableBi = 0;
            foreach (BaseImageInfo bii in selected)
                if (bii.NumOfCvds != 0)
                    nonAssignableBi++;

            // If any layer is in use, nothing is removed. For example, 3 selected with 1 in use
            // shows the "one of the selected layers" message, while 2 selected with both in use
            // shows the "selected layers are in use" message.
            if (nonAssignableBi > 0)
            {
                string message;
                if (selected.Count == nonAssignableBi)
                    message = nonAssignableBi == 1 ? ManagementStrings.TheSelectedLayerIsInUseAndCannotBeRemoved()
                                  : ManagementStrings.TheSelectedLayersAreInUseAndCannotBeRemoved();
                else
                    message = nonAssignableBi == 1 ? ManagementStrings.OneOfTheSelectedLayersIsInUseAndCannotBeRemoved()
                                  : ManagementStrings.SomeOfTheSelectedLayersAreInUseAndCannotBeRemoved();

                view.ViewEnvironment.Snapin.ShowErrorDialog(message, ManagementStrings.RemoveLayer());
                return;
            }

            // The removal runs only after the user confirms, and the list is rebuilt once it
            // completes.
            if (view.ShowConfirmDeleteMessage())
                ASyncInvoke(() => api.RemoveBaseImageVersions(selected), RebuildView);
        }

        private void EditUpdateBiInfo(BaseImageInfo selectedBaseImage)
        {
            IEditBiWindow editBiWindow = view.CreateEditBiWindow(selectedBaseImage);
            // The commit handler is attached before the modal dialog is shown.
            editBiWindow.OnCommit += OnUpdateBiInfoClick;
            Snapin.ShowDialog(editBiWindow);
        }

        private void OnUpdateBiInfoClick(IEditBiWindow editBiWindow)
        {
            // The window's name, description and identifier are copied into locals at commit time,
            // and the async call uses those copies.
            string biName = editBiWindow.BiName;
            string biDescription = editBiWindow.BiDescription;
            ImageIdentifier identifier = editBiWindow.BiIdentifier;

            ASyncInvoke(() => api.UpdateBaseImageInfo(identifier, biName, biDescription), () =>
            {
                editBiWindow.Close();
                RebuildView();
            },
            e =>
            {
                // A non-fault error is thrown again. For a server fault the window stays open and
                // shows the error text, using an empty string when none is found, so the user can
                // edit and commit again.
                var exception = e as FaultException<ManagementServerFaultCode>;
                if (exception == null) throw e;
                var errString = GetErrString(e);
                editBiWindow.ErrorMessage = errString ?? string.Empty;
            });
        }

        private void UpgradeAllToThis(BaseImageInfo baseImage, bool includeReference)
        {
            ILayerUpgradePresenter layerUpgradePresenter =
                ClientEnvironment.CreateLayerUpgradePresenter(snapin, serverIP, api);
            // The list is rebuilt when the upgrade wizard finishes. This handler is attached
            // before the layer is set and the wizard is shown.
            layerUpgradePresenter.AfterWizard += () =>
            {
                RebuildView();
                layerUpgradePresenter.AfterWizard -= RebuildView;
            };
            layerUpgradePresenter.SetLayer(baseImage, includeReference);
            layerUpgradePresenter.Show();
        }

        private void CreateReferenceCvdFromBI(BaseImageInfo baseImageInfo)
        {
            if (baseImageInfo == null)
                return;
            ICreateReferenceCvdFromBIWizardPresenter wizard = ClientEnvironment.CreateReferenceCvdFromBIWizardPresenter(
                Snapin, view.ViewEnvironment.ServerIP, api);
            // Navigation requests from the wizard are forwarded to the list view.
            wizard.GoToView += view.GoToView;

            wizard.RunWizard(baseImageInfo);
        }

        /// <summary>
        /// Returns the BiIdentifier of each item in input order. An empty input gives an empty
        /// list.
        /// </summary>
        protected static IList<ImageIdentifier> GetIds(IList<BaseImageInfo> bis)
        {
            IList<ImageIdentifier> result = new List<ImageIdentifier>();
            foreach (BaseImageInfo bi in bis)
                result.Add(bi.BiIdentifier);
            return result;
        }
    }
}
