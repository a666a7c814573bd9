using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon.Presenters
{
    public interface IAssignNewCvdWizardPresenter : IWizardPresenter
    {
        /// <summary>
        /// Write-only; set before Show.
        /// </summary>
        IList<ContainerInfo> Containers { set; }

        /// <summary>
        /// When true, the wizard is used only for app layer capture.
        /// </summary>
        bool AppLayerCaptureOnly { set; }

        /// <summary>
        /// Refresh all data and show AssignBiWindow
        /// </summary>
        bool Show();
    }
}
