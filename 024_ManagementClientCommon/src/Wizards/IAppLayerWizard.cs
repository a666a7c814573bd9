using System;

using Management.ClientCommon.Controls;
using Management.ClientCommon.Windows;

using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Wizards
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IAppLayerWizard        
    /// </summary>
    public interface IAppLayerWizard : IWizardWindow, IManagementWindow
    {
        /// <summary>
        /// Raised when the layer selection page is about to show, so the presenter can fill
        /// AppLayerSelectionControl in time.
        /// </summary>
        event Action ShowingAppLayerSelectionPage;

        IAppLayerSelectionControl AppLayerSelectionControl { get; }

        /// <summary>
        /// Passes both the image info and its inventory so the properties control can render in one
        /// call.
        /// </summary>
        void SetAppPropertiesControlDetails(BaseImageInfo info, MachineInventory inventory);
    }
}
