/*
 * Presenter for the base-image assignment wizard. SetCvds and SetCollections supply the targets,
 * and Show returns a bool result.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Presenters
{
    public interface IAssignBIWizardPresenter : IWizardPresenter
    {
        /// <summary>
        /// Refresh all data and show AssignBiWindow
        /// </summary>
        bool Show();

        void SetCvds(IList<ManagementCvdInfo> cvds);

        void SetCollections(IList<CollectionId> collectionIds);
    }
}
