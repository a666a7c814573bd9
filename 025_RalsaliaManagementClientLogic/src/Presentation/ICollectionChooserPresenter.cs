/*
 * Defines the presenter contract behind a collection chooser. It is bound to an ICollectionControl
 * and loaded with the collections for one PvdId. It exposes the collections added so far as a list
 * and has a Commit step.
 */
namespace Ralsalia.Management.ClientLogic.Presentation
{
  #region Namespace Imports

    using System.Collections.Generic;
    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Controls;

    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.ClientLogic.Views;
    using Ralsalia.Management.Common;
    using PE = Ralsalia.Common.ManagementStrings;
  #endregion

    public interface ICollectionChooserPresenter : global::Management.ClientCommon.Presenters.IPresenter {
        void Commit();
        void InitControl(ICollectionControl control);
        IList<CollectionInfo> AddedCollections { get; }
        void InitCollections(PvdId id);
    }
}
