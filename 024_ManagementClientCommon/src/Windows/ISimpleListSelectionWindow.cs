using System;

using Management.ClientCommon.Controls;

namespace Management.ClientCommon.Windows
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// ISimpleListSelectionWindow        
    /// </summary>
    public interface ISimpleListSelectionWindow : IManagementWindow
    {

        /// <summary>
        /// Gets and sets the text in the description.
        /// </summary>
        String Description
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and Sets the Title.
        /// </summary>
        String WindowTitle
        {
            get;
            // Here the title can be read back, unlike WindowTitle on IProfileWindow, which is
            // write-only.
            set;
        }

        /// <summary>
        /// Enables/Disables the OK button.
        /// </summary>
        Boolean OkEnable
        {
            // Write-only: the presenter decides when OK is allowed, typically from the list
            // selection.
            set;
        }

        /// <summary>
        /// Gets the Container Control associated with the list.
        /// </summary>
        IDataListContainerControl ContainerGridControl
        {
            // Get-only: the window owns the list control that the presenter fills and reads.
            get;
        }

        /// <summary>
        /// Gets true if the last item is "not ownable".
        /// </summary>
        Boolean HasOwner
        {
            // Read-only; the presenter cannot change it.
            get;
        }
    }

}
