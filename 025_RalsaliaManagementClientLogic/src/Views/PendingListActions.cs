/*
 * Sets which actions are enabled for the containers currently selected in a list. The caller
 * assigns the action properties and then calls Initialize, which wraps each action except
 * GoToCvdAction in a matching enabler. On every selection change, OnSelectionChanged sums the
 * selection's pending states and auto-suspension into one FoundDevicesStates. It passes that, with
 * the selection and a per-container OS check, to each enabler, and then sets GoToCvdAction itself
 * from the permission flags.
 */
using System;
using System.Collections.Generic;
using Management.ClientCommon;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.Views
{
	public class PendingListActions
	{
		#region Data Members

		/// <summary>
		/// Fixed at construction and read only when deciding whether GoToCvdAction is enabled.
		/// </summary>
		private readonly bool permissionToViewCvd;
		private readonly bool permissionToViewRefCvd;

        /// <summary>
        /// Null until Initialize runs, so OnSelectionChanged throws if it is called before
        /// Initialize.
        /// </summary>
        private ActionEnabler restoreActionEnabler;
        private ActionEnabler forceUploadActionEnabler;
        private ActionEnabler rejectActionEnabler;
        private ActionEnabler captureBaseImageActionEnabler;
        private ActionEnabler assignNewActionEnabler;
        private ActionEnabler assignRefActionEnabler;
        private ActionEnabler hardwareRefreshActionEnabler;
        private ActionEnabler disasterRecoveryActionEnabler;
        private ActionEnabler deviceProvisioningEnabler;
        private ActionEnabler compareProgramsWithLayersActionEnabler;

		#endregion

		#region Properties

        /// <summary>
        /// These must be assigned before Initialize. Each enabler keeps the action reference it was
        /// built with, so assigning one of these properties afterwards does not reach its enabler.
        /// </summary>
        public IClientAction RestoreAction { get; set; }
        public IClientAction ForceUploadAction { get; set; }
        public IClientAction RejectAction { get; set; }
        /// <summary>
        /// Has no enabler and is read on every selection change, so it may be assigned or left null
        /// at any time.
        /// </summary>
        public IClientAction GoToCvdAction { get; set; }
        public IClientAction AssignNew { get; set; }
        public IClientAction DeviceProvisioningAction { get; set; }
        public IClientAction AssignRef { get; set; }
        public IClientAction DisasterRecoveryAction { get; set; }
        public IClientAction HardwareRefreshAction { get; set; }
        public IClientAction CaptureAction { get; set; }
        public IClientAction CompareProgramsWithLayersAction { get; set; }

		#endregion
        
        #region Constructor

		public PendingListActions(bool permissionToViewCvd, bool permissionToViewRefCvd)
		{
			this.permissionToViewCvd = permissionToViewCvd;
			this.permissionToViewRefCvd = permissionToViewRefCvd;
		}

		#endregion

        #region Functions

        /// <summary>
        /// Builds one enabler per action. Call it once, after the properties are set and before the
        /// first selection change.
        /// </summary>
        public void Initialize()
        {
            restoreActionEnabler = new RestoreActionEnabler(RestoreAction);
            forceUploadActionEnabler = new ForceUploadActionEnabler(ForceUploadAction);
            rejectActionEnabler = new RejectActionEnabler(RejectAction);
            captureBaseImageActionEnabler = new CaptureBaseImageActionEnabler(CaptureAction);
            assignNewActionEnabler = new AssignNewActionEnabler(AssignNew);
            assignRefActionEnabler = new AssignRefActionEnabler(AssignRef);
            hardwareRefreshActionEnabler = new HardwareRefreshActionEnabler(HardwareRefreshAction);
            disasterRecoveryActionEnabler = new DisasterRecoveryActionEnabler(DisasterRecoveryAction);
            deviceProvisioningEnabler = new DeviceProvisioningActionEnabler(DeviceProvisioningAction);
            compareProgramsWithLayersActionEnabler = new CompareProgramsWithLayersActionEnabler(CompareProgramsWithLayersAction);
        }

        public void OnSelectionChanged(IList<ContainerInfo> selectedContainers)
		{
			bool oneContainerSelected = selectedContainers.Count == 1;
            // Flags only accumulate. If one container is PendingActivation and another is
            // PendingRestore, both flags end up true for the whole selection.
            FoundDevicesStates foundDevicesStates = new FoundDevicesStates();
            foreach (ContainerInfo deviceInfo in selectedContainers)
            {
                // A state outside these four cases sets no flag, but the suspension check below
                // still runs for that container.
                switch ((PendingState)deviceInfo.PendingState)
                {
                    case PendingState.PendingActivation:
                        foundDevicesStates.FoundPendingActivationDevices = true;
                    break;

                    case PendingState.PendingAuthentication:
                        foundDevicesStates.FoundPendingAuthenticationDevices = true;
                    break;

                    case PendingState.PendingCvdCreation:
                        foundDevicesStates.FoundPendingCvdCreationDevices = true;
                    break;

                    case PendingState.PendingRestore:
                        foundDevicesStates.FoundPendingRestoreDevices = true;
                    break;
                }
                // OR-assignment means one auto-suspended container marks the whole selection as
                // suspended.
                foundDevicesStates.FoundSuspendedContainer |= deviceInfo.IsAutoSuspended();
            }
            // Every enabler except reject gets the selection, the shared flags and a per-container
            // OS test. Most tests exclude WinPE; base-image capture and assign-ref require
            // base-image support, and provisioning requires provisioning support.
            restoreActionEnabler.EnableAction(selectedContainers, deviceInfo => !OsVersionUtils.IsWinPe((OSVersion)deviceInfo.OsVersion), foundDevicesStates);
            forceUploadActionEnabler.EnableAction(selectedContainers, deviceInfo => !OsVersionUtils.IsWinPe((OSVersion)deviceInfo.OsVersion), foundDevicesStates);
            // Reject is given only the selection count, with no per-container OS test.
            rejectActionEnabler.EnableAction(selectedContainers.Count, foundDevicesStates);
            captureBaseImageActionEnabler.EnableAction(selectedContainers, deviceInfo => OsVersionUtils.SupportsBaseImage((OSVersion)deviceInfo.OsVersion), foundDevicesStates);
            assignNewActionEnabler.EnableAction(selectedContainers, deviceInfo => !OsVersionUtils.IsWinPe((OSVersion)deviceInfo.OsVersion), foundDevicesStates);
            assignRefActionEnabler.EnableAction(selectedContainers, deviceinfo => OsVersionUtils.SupportsBaseImage((OSVersion)deviceinfo.OsVersion), foundDevicesStates);
            deviceProvisioningEnabler.EnableAction(selectedContainers, deviceInfo => OsVersionUtils.SupportsProvisioning((OSVersion)deviceInfo.OsVersion), foundDevicesStates);
            hardwareRefreshActionEnabler.EnableAction(selectedContainers, deviceInfo => !OsVersionUtils.IsWinPe((OSVersion)deviceInfo.OsVersion), foundDevicesStates);
            disasterRecoveryActionEnabler.EnableAction(selectedContainers, deviceInfo => !OsVersionUtils.IsWinPe((OSVersion)deviceInfo.OsVersion), foundDevicesStates);
            compareProgramsWithLayersActionEnabler.EnableAction(selectedContainers, deviceInfo => !OsVersionUtils.IsWinPe((OSVersion)deviceInfo.OsVersion), foundDevicesStates);

            if (GoToCvdAction != null)
			{
                // Needs exactly one selected container with a PvdId. With an empty selection the
                // count check fails first, so index 0 is never read.
                if (oneContainerSelected && selectedContainers[0].PvdId != null)
				{
                    // PvdRef chooses which permission applies: a container with PvdRef true uses
                    // the ref-CVD permission, and any other uses the plain CVD permission.
                    GoToCvdAction.Enabled = selectedContainers[0].PvdRef ? permissionToViewRefCvd: permissionToViewCvd;
				}
				else
				{
					GoToCvdAction.Enabled = false;
				}
			}
		}
        #endregion
    }
}
