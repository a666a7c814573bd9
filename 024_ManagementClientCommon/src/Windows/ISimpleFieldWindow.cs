using System;

namespace Management.ClientCommon.Windows
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// ISimpleFieldWindow        
    /// </summary>
    public interface ISimpleFieldWindow : IManagementWindow
    {
        /// <summary>
        /// Gets and sets the text field content.
        /// </summary>
        String TextField
        {
            get;
            // Together with TextFieldDefault, this lets a presenter tell whether the user edited
            // the value.
            set;
        }

        /// <summary>
        /// Gets and sets the default text of the control.
        /// </summary>
        String TextFieldDefault
        {
            get;
            // Get and set both exist, so a presenter can restore this default into TextField.
            set;
        }

        /// <summary>
        /// Sets the window Violation Message.
        /// Enable/Disable the OK button responsibility should be taken on the presenter side. 
        /// </summary>
        String ErrorMessage
        {
            set;
        }

        /// <summary>
        /// Event to fire when ok button is pressed.
        /// </summary>
        event Action<object> OnCommit;

        /// <summary>
        /// Gets and sets the Message that apears in the label.
        /// </summary>
        String Message
        {
            get;
            set;
        }
    }

}
