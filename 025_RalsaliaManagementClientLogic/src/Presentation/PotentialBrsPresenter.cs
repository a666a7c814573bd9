/*
 * Shows a modal list of devices that could act as branch reflectors for one device. Show starts
 * the first fetch, opens the dialog and, once it returns, cleans up and returns the ids to filter
 * by. These are the potential reflectors' ids if the user asked to go to them, and an empty array
 * otherwise. Each periodic refresh first rereads the device's current branch reflector and then
 * refetches the list, so each row is built against the latest reflector id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;

using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;

namespace Ralsalia.Management.ClientLogic.Presentation {
    public class PotentialBrsPresenter : TimerPresenter, IPotentialBrsPresenter {
        private readonly IManagementApi api;

        private ContainerId branchReflectorId;

        private readonly ContainerId deviceId;

        private IList<ContainerInfo> potentialBrs;

        private readonly IPotentialBrsWindow window;

        /// <summary>
        /// Starts empty and is replaced only when the user chooses to go to the reflectors.
        /// </summary>
        private object[] brsToFilter;

        public PotentialBrsPresenter(String serverIp, IManagementSnapin snapin, IManagementApi managementApi,
                                     IPotentialBrsWindow window, ContainerId deviceId, ContainerId branchReflectorId)
            : base(serverIp, snapin, new Timer()) {
            api = managementApi;
            this.window = window;
            this.deviceId = deviceId;
            this.branchReflectorId = branchReflectorId;

            brsToFilter = new object[] {};
        }

        private object[] GenerateInString(IEnumerable<ContainerInfo> potentialBrs) {
            // Each id is boxed to object; for example, reflectors with ids 4 and 9 give { 4, 9 }.
            return potentialBrs.Select(br => br.ContainerId.Id).Cast<object>().ToArray();
        }

        public object[] Show() {
            window.Init();
            ApiDataFetch();
            window.GoToBrsAction += GoToBrView;
            // This blocks until the window closes, either by the user or through GoToBrView.
            snapin.ShowDialog(window);
            OnClose();
            return brsToFilter;
        }

        private void GoToBrView() {
            // Does nothing until a fetch has stored a list.
            if (potentialBrs == null) {
                return;
            }
            brsToFilter = GenerateInString(potentialBrs);
            window.GoToBrsAction -= GoToBrView;
            // Closing the window makes ShowDialog return, and Show then returns the ids set here.
            window.Close();
        }

        protected override void PeriodicRefresh() {
            ApiDataRefresh();
        }

        private void ApiDataFetch() {
            ASyncInvoke(
                () => {
                    potentialBrs = api.GetPotentialBranchReflectors(deviceId);
                },
                () => {
                    // Each row is built with the reflector id known when the rows are built.
                    IList<PotentinalBranchReflectorInfo> brInfos =
                        potentialBrs.Select(br => new PotentinalBranchReflectorInfo(br, branchReflectorId)).ToList();
                    window.AddPotentialBrs(brInfos);
                });
        }

        private void ApiDataRefresh() {
            ASyncInvoke(
                () => {
                    branchReflectorId = api.GetContainerInfo(deviceId).BranchReflectorId;
                },
                () => {
                    // The second fetch is nested in the first call's completion delegate, so the
                    // list is built only after branchReflectorId has been updated.
                    ASyncInvoke(() => {
                        potentialBrs = api.GetPotentialBranchReflectors(deviceId);
                    },
                                () => {
                                    IList<PotentinalBranchReflectorInfo> brInfos =
                                        potentialBrs.Select(
                                                            br => new PotentinalBranchReflectorInfo(br, branchReflectorId))
                                                    .ToList();
                                    window.AddPotentialBrs(brInfos);
                                });
                });
        }

        private void OnClose() {
            window.GoToBrsAction -= GoToBrView;
            window.OnClose();
            window.Close();
            Close();
        }
    }
}
