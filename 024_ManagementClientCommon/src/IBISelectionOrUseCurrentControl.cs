using System;

namespace Management.ClientCommon
{
    /// <summary>
    /// Lets the user keep the current base layer, remove it, or pick one from a list, with each
    /// option's caption settable.
    /// </summary>
    public interface IBISelectionOrUseCurrentControl
    {
        string UseCurrentLayerText { get; set; }
        string RemoveLayerText { get; set; }
        string SelectLayerFromListText { get; set; }
        /// <summary>
        /// Write-only, so callers cannot read the warning state back.
        /// </summary>
        bool WarningTextEnabled { set; }
        bool IsEnabled { set; get; }
        bool UseCurrentLayerChecked { get; set; }
        bool RemoveLayerChecked { get; set; }

        /// <summary> A notification event for radio buttons changes. </summary>
        event Action BITypeSelectionChanged;
        IDataListContainerControl BaseImageListViewControl { get; }

        /// <summary> Hides the existing base image's properties while new properties are being loaded. </summary>
        bool BaseImagePropertiesLoadingVisible { set; }

        /// <summary>
        /// Enables or disables the radio buttons as a group, apart from IsEnabled.
        /// </summary>
        bool RadiosPanelEnabled { set; }
    }
}
