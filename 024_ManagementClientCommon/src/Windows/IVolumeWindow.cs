using System;

namespace Management.ClientCommon.Windows
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IVolumeWindow
    /// </summary>
    public interface IVolumeWindow : IManagementWindow
    {
        /// <summary>
        /// Event to fire when ok button is pressed.
        /// </summary>
        event Action<IVolumeWindow> OnCommit;

        /// <summary>
        /// Gets the volume name.
        /// </summary>
        String VolumeName
        {
            get;
        }
        /// <summary>
        /// Gets the volume path.
        /// </summary>
        String Path
        {
            get;            
        }

        /// <summary>
        /// Gets the volume description.
        /// </summary>
        String Description
        {
            get;            
        }

        /// <summary>
        /// Disable/enable the GUI while partial loading.
        /// </summary>
        Boolean Loading
        {
            // While true the window is expected to block user input; the presenter must set it
            // back to false.
            set;
        }

        /// <summary>
        /// Sets the VolumeWindow Violation Message.
        /// Enable/Disable the OK button responsibility should be taken on the presenter side. 
        /// </summary>
        String ErrorMessage
        {
            set;
        }

        /// <summary>
        /// Returns the volume id if the volume is being modified (existing volume), null otherwise.
        /// </summary>
        Nullable<int> VolumeId
        {
            // A null value is how Add is told apart from Edit; callers must check HasValue before
            // using Value.
            get;
        }
    }

}
