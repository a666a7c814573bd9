using System;
using System.Collections.Generic;

using Management.ClientCommon.Controls;

namespace Management.ClientCommon.Windows
{
    /// <summary>
    ///   Implies the contract between a window and the
    /// template associated for the following window.
    /// IProfileWindow        
    /// </summary>
    public interface IProfileWindow : IManagementWindow
    {
        /// <summary>
        /// Gets and sets the Profile Name.
        /// </summary>
        String ProfileName
        {
            // Get and set both exist, so the presenter can read back what the user typed and can
            // also prefill it when editing.
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the Profile description field.
        /// </summary>
        String Description
        {
            get;
            set;
        }

        /// <summary>
        /// Sets the profile Violation Message.
        /// </summary>
        String ErrorMessage
        {
            // Write-only: the presenter can show a message here but cannot read back what is
            // displayed.
            set;
        }

        /// <summary>
        /// Changes the text of the Label.
        /// </summary>
        String WindowTitle
        {
            set;
        }

        /// <summary>
        /// Changes the text of the GroupBox.
        /// </summary>
        String WindowDescription
        {
            set;
        }

        /// <summary>
        /// Disables/Enables the OkButton.
        /// </summary>
        Boolean OkEnabled
        {
            // The window never decides this by itself; the presenter sets it, typically after
            // handling NameChanged.
            set;
        }

        /// <summary>
        /// Gets and sets the folders tree.
        /// </summary>
        IList<ICheckBoxTreeViewItem> FoldersTree
        {
            // The setter replaces the whole tree, so a presenter holding the old list must fetch
            // it again through the getter.
            get;
            set;
        }

        /// <summary>
        /// Event to fire when ok button is pressed.
        /// </summary>
        event Action OnCommit;

        /// <summary>
        /// Takes no arguments, so a handler has to read any state it needs from this window's
        /// properties.
        /// </summary>
        event Action OnLoad;

        /// <summary>
        /// Event to fire when the profile name is changed
        /// </summary>
        event Action NameChanged;

        /// <summary>
        /// Gets the Container Control associated with the list.
        /// </summary>
        IContainerControl DeviceListControl
        {
            // Get-only: the window owns this control, and presenters only use it.
            get;
        }


        /// <summary>
        /// Alter the windows to display only the elements (disable commit buttons...)
        /// </summary>
        void SetAsViewOnly();

    }

}
