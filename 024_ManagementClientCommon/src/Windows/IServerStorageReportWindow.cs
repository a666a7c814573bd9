using System;
using System.Collections.Generic;

using Management.ClientCommon.Controls;

using Ralsalia.Common.SerializedObjects;


namespace Management.ClientCommon.Windows
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IServerStorageReportWindow        
    /// </summary>
    public interface IServerStorageReportWindow : IManagementWindow
    {
        /// <summary>
        /// Gets the name of the current ServerStorageReport.
        /// </summary>
        String ReportName
        {
            // Read-only: the name comes from user input, and ReportNameChanged signals when it
            // changes.
            get;
        }

        /// <summary>
        /// Event triggered when the "Ok" button is pressed.
        /// </summary>
        event Action OnCommit;

        /// <summary>
        /// Diable/Enable the Ok button.
        /// </summary>
        Boolean EnableOkButton
        {
            // Nothing in this contract enables this button, so the presenter must set it after the
            // name or selection changes.
            set;
        }

        /// <summary>
        /// Gets the volume list.
        /// </summary>
        IList<VolumeWithCvdCount> Volumes
        {
            // Get-only: the presenter reads which volumes are listed but does not replace the list
            // through this property.
            get;
        }


        /// <summary>
        /// Container Control use to select the volumes.
        /// </summary>
        IContainerControl VolumeSelectionControl
        {
            // Get-only: the window owns this control and presenters use it as it is.
            get;
        }

        /// <summary>
        /// Event fire when the report name is changed.
        /// </summary>
        event Action ReportNameChanged;

        /// <summary>
        /// Set an error message in the window.
        /// </summary>
        string ErrorMessage
        {
            set;
        }

        /// <summary>
        /// Fired when the volume selection changes
        /// </summary>
        event Action VolumeSelectionChanged;
    }

}
