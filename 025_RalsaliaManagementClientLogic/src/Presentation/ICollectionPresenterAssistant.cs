/*
 * Declares operations a presenter can hand off to act on collections. Most take a list of
 * CollectionId values plus an Action callback that is named for the point at which it runs. The
 * two program-file reports and the single-collection verify take one CollectionId instead. Every
 * member returns void, so the callback is the only way a caller can chain follow-up work.
 */
namespace Ralsalia.Management.ClientLogic.Presentation {
  #region Namespace Imports

    using System;
    using System.Collections.Generic;

    using global::Management.ClientCommon;

    using Ralsalia.Common;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Ralsalia.Management.ClientLogic.Views;
    using Ralsalia.Management.ClientLogic.WizardPresenters;
  #endregion

    /**
     * Encapsulates collection enforce operations.
     */

    public interface ICollectionPresenterAssistant {
        void SetDriverLibraryToCollection(IList<CollectionId> collectionIds, Action onSet);
        void EnforceBiToCollection(IList<CollectionId> collectionIds, Action onEnforced);
        void AssignPolicyToCollection(IList<CollectionId> collectionIds, Action onValidAssign);
        /// <summary>
        /// isLayer is passed through with the ids, so one member covers both forms of assignment.
        /// </summary>
        void AssignBiToCollection(IList<CollectionId> collectionIds, Action onAssignComplete, bool isLayer);
        void ProgramFileDiff(CollectionId collectionId);
        void WakeupCollectionsAndMarkUploadNow(IList<CollectionId> ids, Action onAssignComplete);
        void RestartCollections(IList<CollectionId> collectionIds);
        /// <summary>
        /// allow picks the direction of the change for every id in the list.
        /// </summary>
        void AllowNetworkOperations(IList<CollectionId> ids, bool allow, Action onAssignComplete);
        void VerifyNonEmptyCollection(CollectionId collectionId, Action onVerifyComplete);
        /// <summary>
        /// List form of VerifyNonEmptyCollection above, with a single completion callback for the
        /// whole list.
        /// </summary>
        void VerifyNonEmptyCollections(IList<CollectionId> collectionIds, Action onVerifyComplete);
        void ProgramFileInventoryReport(CollectionId collectionId);
        void UpdateAppLayersOnCollection(IList<CollectionId> collectionIds, Action onAssignComplete);
    }
}
