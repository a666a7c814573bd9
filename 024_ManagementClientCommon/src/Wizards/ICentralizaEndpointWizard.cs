using Management.ClientCommon.Controls;

namespace Management.ClientCommon.Wizards
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// ICentralizaEndpointWizard        
    /// </summary>
    public interface ICentralizaEndpointWizard : IWizardWindow, Windows.IManagementWindow
    {
        /// <summary>
        /// Null until the wizard closes with a result.
        /// </summary>
        bool? DialogResult { get; }

        string Summary { get; set; }

        IDataListContainerControl PendingListViewControl { get; }

        IDataListContainerControl PolicyListViewControl { get; }

        /// <summary>
        /// The collection control used to pick where endpoints are placed.
        /// </summary>
        ICollectionControl CollectionControl { get; }

        string PendingListViewErrorMessage { set; }

        void Init();
    }
}
