namespace Ralsalia.Management.ClientLogic.Presentation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Windows.Forms;

    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Windows;

    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.ClientLogic.Views;
    using Ralsalia.Management.Common;

    /// <summary>
    /// The volume list presenter.
    /// </summary>
    public class VolumeListPresenter : SimpleListPresenter<VolumeWithCvdCount>
    {
        /// <summary>
        /// The view.
        /// </summary>
        private readonly IVolumeListView view;

        /// <summary>
        /// Using the management api.
        /// </summary>
        private readonly IManagementApi api;

        /// <summary>
        /// Initializes a new instance of the <see cref="VolumeListPresenter"/> class.
        /// </summary>
        /// <param name="view">The container view.</param>
        /// <param name="api">The management api.</param>
        /// <param name="pagingModel">The pagination model containing the list to be rendered.</param>
        /// <param name="timer">The timer.</param>
        public VolumeListPresenter(IVolumeListView view, IManagementApi api, IPagingModel<VolumeWithCvdCount> pagingModel, Timer timer)
            : base(view, pagingModel, timer)
        {
            // Handlers are attached here and detached in Close; every subscription added below
            // must get a matching removal there or the view keeps this presenter alive and fires
            // into it after close.
            this.view = view;
            this.api = api;

            view.AddAction += this.AddAction;
            view.EditAction += this.EditAction;
            view.RemoveAction += this.RemoveAction;
            view.MountAction += this.MountAction;
            view.BlockAction += this.BlockAction;
            view.UnblockAction += this.UnblockAction;
            view.UnmountAction += this.UnmountAction;
            view.ForceRemoveAction += this.ForceRemoveAction;
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public override void Close()
        {
            // Mirrors the constructor subscriptions one for one, and runs before base.Close so no
            // view action reaches a presenter that is being torn down.
            view.AddAction -= this.AddAction;
            view.EditAction -= this.EditAction;
            view.RemoveAction -= this.RemoveAction;
            view.MountAction -= this.MountAction;
            view.BlockAction -= this.BlockAction;
            view.UnblockAction -= this.UnblockAction;
            view.UnmountAction -= this.UnmountAction;
            view.ForceRemoveAction -= this.ForceRemoveAction;

            base.Close();
        }

        /// <summary>
        /// Removes the specified volumes.
        /// </summary>
        /// <param name="volumes">The volumes.</param>
        private void RemoveAction(IList<VolumeWithCvdCount> volumes)
        {
            // A false result means the user declined, so nothing is sent to the server.
            var isResponded = view.ShowConfirmActionMessage(ManagementStrings.Remove(), volumes);
            if (!isResponded)
            {
                return;
            }

            // Ids are gathered on the UI thread before the async call, so the lambda does not read
            // the caller's list after it may have changed.
            var ids = GetIds(volumes);
            ASyncInvoke(() => api.RemoveVolumes(ids), RebuildView);
        }

        /// <summary>
        /// Gets the id.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <returns>The node's id.</returns>
        protected override int GetId(VolumeWithCvdCount node)
        {
            return node.Id;
        }

        /// <summary>
        /// This will be invoked when an user tries to add a volume.
        /// </summary>
        private void AddAction()
        {
            // Passing null asks for an empty window for a new volume; EditAction passes the
            // existing volume instead.
            var w = view.CreateVolumeWindow(null);
            // Commit is wired to the add handler only; OnClosing removes both commit handlers so
            // one closing routine serves add and edit windows.
            w.OnCommit += this.OnAddVolumeCommit;
            w.Closing += this.OnClosing;
            this.Snapin.ShowDialog(w);
        }

        /// <summary>
        /// This is called when an user tries to close a volume window.
        /// </summary>
        /// <param name="sender">The volume window</param>
        /// <param name="e">The arguments</param>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ((IVolumeWindow)sender).OnCommit -= this.OnAddVolumeCommit;
            ((IVolumeWindow)sender).OnCommit -= this.OnEditVolumeCommit;
            ((IVolumeWindow)sender).Closing -= this.OnClosing;
        }

        /// <summary>
        /// This will be invoked when an user tries to edit an existing volume.
        /// </summary>
        /// <param name="volume">The volume.</param>
        private void EditAction(VolumeWithCvdCount volume)
        {
            // Same window type as add, but committed through OnEditVolumeCommit, which needs the
            // window's VolumeId.
            var w = view.CreateVolumeWindow(volume);
            w.OnCommit += this.OnEditVolumeCommit;
            w.Closing += this.OnClosing;
            this.Snapin.ShowDialog(w);
        }

        /// <summary>
        /// Mounts the specified volumes.
        /// </summary>
        /// <param name="volumes">The volumes.</param>
        private void MountAction(IList<VolumeWithCvdCount> volumes)
        {
            if (!view.ShowConfirmActionMessage(ManagementStrings.VolumeState_Mount(), volumes))
            {
                return;
            }

            ASyncInvoke(() => api.MountVolume(GetVolumeIds(volumes)), RebuildView);
        }

        /// <summary>
        /// Blocks the specified volumes.
        /// </summary>
        /// <param name="volumes">The volumes.</param>
        private void BlockAction(IList<VolumeWithCvdCount> volumes)
        {
            if (!view.ShowConfirmActionMessage(ManagementStrings.VolumeUserState_Block(), volumes))
            {
                return;
            }

            ASyncInvoke(() => api.SetVolumeUserState(GetVolumeIds(volumes), VolumeUserState.Blocked), RebuildView);
        }

        /// <summary>
        /// Gets the volume ids.
        /// </summary>
        /// <param name="volumes">The volumes.</param>
        /// <returns> List of volume ids. </returns>
        private static IList<int> GetVolumeIds(IEnumerable<VolumeWithCvdCount> volumes)
        {
            IList<int> volumeids = new List<int>();
            foreach (var v in volumes)
            {
                volumeids.Add(v.Id);
            }

            return volumeids;
        }

        /// <summary>
        /// Unblocks the specified volumes.
        /// </summary>
        /// <param name="volumes">The volumes.</param>
        private void UnblockAction(IList<VolumeWithCvdCount> volumes)
        {
            if (!view.ShowConfirmActionMessage(ManagementStrings.VolumeUserState_Unblock(), volumes))
            {
                return;
            }

            ASyncInvoke(() => api.SetVolumeUserState(GetVolumeIds(volumes), VolumeUserState.Accepting), RebuildView);
        }

        /// <summary>
        /// Forces the remove.
        /// This will check for preconditions and prompt for confirmation eventually with additional details about possible fail.
        /// </summary>
        /// <param name="vol">The volume.</param>
        private void ForceRemoveAction(VolumeWithCvdCount vol)
        {
            // Starts as an empty list so the completion callback sees zero problems if the
            // validation call leaves it unassigned.
            IList<ValidationProblem> validationProblems = new List<ValidationProblem>();
            ASyncInvoke(
                () =>
                {
                    // Runs off the UI thread; the result is only read in the completion callback,
                    // which runs after this body finishes.
                    validationProblems = api.ValidateForceRemoveVolume(vol.Id);
                },
                () =>
                {
                    // Any problem switches to the confirmation that lists the problems; with none,
                    // the plain confirmation is shown.
                    if (validationProblems.Count > 0)
                    {
                        ForceRemoveOnConfirmWithDetails(vol, validationProblems);
                        return;
                    }

                    ForceRemoveOnConfirm(vol);
                });
        }

        /// <summary>
        /// Asks for confirmation and force removes the volume.
        /// </summary>
        /// <param name="vol">The volume.</param>
        private void ForceRemoveOnConfirm(VolumeWithCvdCount vol)
        {
            // The confirm dialog takes a list, so the single volume is wrapped in a one-item list.
            var isConfirmed = view.ShowConfirmActionMessage(ManagementStrings.ForceRemove(), new List<VolumeWithCvdCount> { vol });
            if (!isConfirmed)
            {
                return;
            }

            ASyncInvoke(() => api.ForceRemoveVolume(vol.Id), RebuildView);
        }

        /// <summary>
        /// Asks for confirmation showing the validation problems and force removes the volume.
        /// </summary>
        /// <param name="vol">The volume.</param>
        /// <param name="validationProblems">The validation problems.</param>
        private void ForceRemoveOnConfirmWithDetails(VolumeWithCvdCount vol, IList<ValidationProblem> validationProblems)
        {
            // The details text is built before asking, so the user confirms with the reasons for
            // possible failure in view.
            string message = BuildForceRemoveMessage(validationProblems);

            var isConfirmed = view.ShowConfirmActionMessage(ManagementStrings.ForceRemove(), new List<VolumeWithCvdCount> { vol }, message);
            if (!isConfirmed)
            {
                return;
            }

            ASyncInvoke(() => api.ForceRemoveVolume(vol.Id), RebuildView);
        }

        /// <summary>
        /// Builds the force remove details message.
        /// </summary>
        /// <param name="validationProblems">The validation problems.</param>
        /// <returns>The message.</returns>
        private static string BuildForceRemoveMessage(IList<ValidationProblem> validationProblems)
        {
            var errorMessage = new StringBuilder();
            // Problems are joined with a newline between them and each is prefixed by a space; for
            // two problems with texts A and B the result is " A\n B".
            for (int i = 0; i < validationProblems.Count; i++)
            {
                if (i > 0)
                {
                    errorMessage.Append('\n');
                }

                // Get localized problem message
                string errMsgKey = validationProblems[i].Code + "Description";
                // The resource key is the problem code with "Description" appended; a code with no
                // matching resource yields null, which appends nothing.
                string resourceValue = Ralsalia.Management.Common.ValidationsResources.ResourceManager.GetString(errMsgKey);
                errorMessage.Append(' ').Append(resourceValue);
            }

            // The joined problem texts fill the placeholder of the localized details template.
            return string.Format(ManagementStrings.ForceRemoveVolumeDetails(), errorMessage);
        }

        /// <summary>
        /// Unmounts the specified volume.
        /// </summary>
        /// <param name="volumes">The volumes.</param>
        private void UnmountAction(IList<VolumeWithCvdCount> volumes)
        {
            if (!view.ShowConfirmActionMessage(ManagementStrings.UnmountVolume(), volumes))
            {
                return;
            }

            var ids = GetIds(volumes);
            ASyncInvoke(() => api.UnmountVolumes(ids), RebuildView);
        }

        /// <summary>
        /// Called when the add window commits; the window stays open on failure so the user can
        /// correct the input.
        /// </summary>
        private void OnAddVolumeCommit(IVolumeWindow sender)
        {
            var w = sender;

            // name , path, description
            var vName = w.VolumeName;
            var path = w.Path;
            var desc = w.Description;

            // Loading is set before the call and cleared in the final callback, so it is reset on
            // both success and failure.
            w.Loading = true;
            w.ErrorMessage = "";

            ASyncInvoke(
                () => api.AddVolume(vName, path, desc),
                Success,
                Fail,
                () => w.Loading = false);

            // The window is closed before the list is rebuilt, so the refreshed list includes the
            // new volume.
            void Success()
            {
                w.Close();
                RebuildView();
            }

            void Fail(Exception e)
            {
                // Server faults show their major and minor code strings; any other exception gets
                // a generic message with name and path.
                if (e is System.ServiceModel.FaultException<ManagementServerFaultCode> fault)
                {
                    w.ErrorMessage = (fault.Detail.MajorCodeString) + ", " + (fault.Detail.MinorCodeString);
                }
                else
                {
                    w.ErrorMessage = "Failed adding volume '" + w.VolumeName + "' (Path: " + w.Path + ")";
                }
            }
        }

        private void OnEditVolumeCommit(IVolumeWindow window)
        {
            var vName = window.VolumeName;
            var path = window.Path;
            var desc = window.Description;

            // Any previous error is cleared before a new attempt so a stale message does not stay
            // beside a retry.
            window.ErrorMessage = "";

            window.Loading = true;

            // Without an id there is nothing to edit; note that Loading has already been set and
            // is left set on this path.
            if (window.VolumeId == null)
            {
                return;
            }

            var volumeId = window.VolumeId.Value;

            ASyncInvoke(
                () => api.EditVolume(volumeId, vName, path, desc),
                Success,
                Fail);

            void Success()
            {
                // Unlike add, there is no final callback here, so each branch clears Loading
                // itself.
                window.Loading = false;
                window.Close();
                RebuildView();
            }

            void Fail(Exception e)
            {
                window.Loading = false;
                if (e is System.ServiceModel.FaultException<ManagementServerFaultCode> fault)
                {
                    window.ErrorMessage = (fault.Detail.MajorCodeString) + ", " + (fault.Detail.MinorCodeString);
                }
                else
                {
                    window.ErrorMessage = "Failed editing volume '" + window.VolumeName + "' (Path: " + window.Path + ")";
                }
            }
        }
    }
}
