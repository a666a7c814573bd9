using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Presenters
{
    public interface ICaptureWizardPresenter : IWizardPresenter
    {
        /// <summary>
        /// Refresh all data and show AssignBiWindow
        /// </summary>
        bool Show();
    }
}
