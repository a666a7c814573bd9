namespace Ralsalia.Management.ClientLogic.Presentation
{
    using System.Collections.Generic;
    using System.Linq;
    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Presenters;
    using global::Management.ClientCommon.Windows;
    using Ralsalia.Common;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;

    /// <summary>
    /// Set Driver Library static helper class, contains function for manage Set Driver Library from Management.
    /// </summary>
    public class SetDriverLibraryHelper
    {
        /// <summary>
        /// Callback function for SetDriverLibraryHelper. apply the specified PVDs.
        /// </summary>
        /// <param name="snapin">The snapin.</param>
        /// <param name="selectedDomainObjects">The selected domain objects.</param>
        /// <param name="setDriverLibraryWizardPresenter">The set driver library wizard presenter.</param>
        /// <param name="parent">The parent.</param> 
        public static void SetDriverLibrary(
            IManagementSnapin snapin, 
            IList<ManagementCvdInfo> selectedDomainObjects, 
            IValidateAndExecuteWizardPresenter setDriverLibraryWizardPresenter,
            IManagementWindow parent)
        {
            // The count message is used for more than one item; otherwise the first item is read
            // by index, so an empty list throws here.
            string confirmationMessage = selectedDomainObjects.Count > 1
                ? ManagementStrings.YouAreAboutToApplyDriverLibraryOnNCvds(selectedDomainObjects.Count)
                : ManagementStrings.YouAreAboutToApplyDriverLibraryOnCvdN(selectedDomainObjects[0].Name);
            bool confirmedUnsubscribe = snapin.ShowConfirmActionMessage(
                confirmationMessage,
                ManagementStrings.ApplyDriverLibrary());
            // Declining the confirmation leaves the wizard unshown.
            if (!confirmedUnsubscribe)
            {
                return;
            }

            var pvdIds = GetPvdIds(selectedDomainObjects);

            // Only desktops are targeted here, so the collection list is always empty.
            setDriverLibraryWizardPresenter.Show(pvdIds, new List<CollectionId>(), parent);
        }

        /// <summary>
        /// Gets the PVD ids.
        /// </summary>
        /// <param name="cvds">The CVDs.</param>
        /// <returns>List of PVDIDs.</returns>
        private static List<PvdId> GetPvdIds(IEnumerable<ManagementCvdInfo> cvds)
        {
            return cvds.Select(pvd => pvd.PvdId).ToList();
        }
    }
}
