/*
 * Relays the wizard's page-selection callbacks, which carry a sender and WizardEventArgs, to
 * public parameterless Action events, so listeners are told which page is being entered without
 * handling the wizard's own event arguments. Each handler copies its event to a local before the
 * null check, so an unsubscribe between the check and the call cannot leave a null invoke. The
 * validation-page handler also sets the loading GIF visibility on its control before notifying
 * listeners.
 */
using System;
using Management.ClientCommon.Wizards;
using Ralsalia.Management.Common;

namespace Management.Wpf.Wizards
{
    public partial class DeviceProvisioningWizard
    {
        private void MachineNameSelecting(object arg1, WizardEventArgs arg2)
        {
            // With no subscribers the event field is null, so the call is skipped rather than
            // throwing.
            Action temp = SelectingMachineNamePage;
            if (temp != null)
            {
                temp();
            }
        }

        private void BiSelecting(object arg1, WizardEventArgs arg2)
        {
            Action temp = ShowingBiSelectionPage;
            if (temp != null)
            {
                temp();
            }
        }

        private void BiAssignmentValidationPageSelecting(object arg1, WizardEventArgs arg2)
        {
            // This runs before listeners are notified, so the loading indicator is already set up
            // when their handlers start.
            LoadingHelper.SetGifsVisibility(biValidationControl);
            Action temp = SelectingBiAssignmentValidationPage;
            if (temp != null)
            {
                temp();
            }
        }

        private void SummaryPageSelecting(object arg1, WizardEventArgs arg2)
        {
            Action temp = ShowingSummaryPage;
            if (temp != null)
            {
                temp();
            }
        }

        private void LayerSelectionPageSelecting(object arg1, WizardEventArgs arg2)
        {
            Action temp = ShowingAppLayerSelectionPage;
            if (temp != null)
            {
                temp();
            }
        }

        #region Events

        public event Action ShowingBiSelectionPage;
        public event Action SelectingBiAssignmentValidationPage;
        public event Action ShowingSummaryPage;
        public event Action ShowingAppLayerSelectionPage;
        public event Action SelectingMachineNamePage;

        #endregion
    }
}
