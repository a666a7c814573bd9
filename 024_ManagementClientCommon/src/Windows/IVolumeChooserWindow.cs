using Management.ClientCommon.Controls;

namespace Management.ClientCommon.Windows
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IVolumeChooserWindow        
    /// </summary>
    public interface IVolumeChooserWindow : IManagementWindow
    {
        /// <summary>
        /// Gets the Container Control associated with the list.
        /// </summary>
        IDataListContainerControl ContainerGridControl
        {
            // Get-only: the window owns the list that the presenter fills with volumes.
            get;
        }
    }

}
