/*
 * Supplies the dialogs that CollectionPresenterAssistant asks its view for, passing each one to
 * the snapin. The empty-collection notice is an error dialog with no return value. The enforce and
 * restart prompts are confirmation dialogs, and their bool result goes straight back to the
 * caller, so the caller decides whether to go on.
 */
using Ralsalia.Common;
using Management.ClientCommon;
using Ralsalia.Management.ClientLogic.Views;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class CollectionPresenterAssitantView : CollectionPresenterAssistant.ICollectionAssitantView
    {
        #region Members

        /// <summary>
        /// The managemnet snapin
        /// </summary>
        private readonly IManagementSnapin snapin;

        #endregion Members

        public CollectionPresenterAssitantView(IManagementSnapin snapin)
        {
            this.snapin = snapin;
        }

        #region Methods

        /// <summary>
        /// Shows the empty collection message.
        /// </summary>
        public void ShowEmptyCollectionMessage()
        {
            // Shown when the element count over the checked collections is zero.
            snapin.ShowErrorDialog(ManagementStrings.CollectionIsEmpty(), ManagementStrings.Failed());
        }

        /// <summary>
        /// Shows the confirm enforce BI collection message.
        /// </summary>
        /// <returns></returns>
        public bool ShowConfirmEnforceBICollectionMessage()
        {
            return snapin.ShowConfirmActionMessage(ManagementStrings.YouAreAboutToEnforceAllLayersToAllCvdsInTheCollection(), ManagementStrings.EnforceAllLayers());
        }

        public bool ShowConfirmRestartMessage()
        {
            // The dialog title is the name of the Restart enum member, not a localized string.
            return snapin.ShowConfirmActionMessage(ManagementStrings.YouAreAboutToRestartAllDevicesInTheCollection(), DeviceListViewActions.Restart.ToString());
        }
        #endregion Methods
    }
}
