/*
 * Common-tasks panel that pairs wizard launch events with write-only enabled flags. A presenter
 * subscribes to the launches and switches each button on or off.
 */
using System;

namespace Management.ClientCommon.Controls
{
    public interface ICommonTasksControl : IContainerControl
    {
        event Action Day0Wizard;
        event Action CaptureBaseLayerWizard;
        event Action CaptureAppLayerWizard;
        event Action DisasterRecoverySelection;
        event Action RebaseWizard;
        event Action AssignBIWizard;
        event Action MigrateWizard;
        event Action DeviceProvisioningWizard;
        event Action ModifyAppLayersWizard;

        /// <summary>
        /// These are setters only, so the view cannot be asked whether a task is currently enabled.
        /// </summary>
        bool Day0WizardEnabled { set; }
        bool CaptureBaseLayerWizardEnabled { set; }
        bool CaptureAppLayerWizardEnabled { set; }
        bool RestoreWizardEnabled { set; }
        bool RebaseWizardEnabled { set; }
        bool AssignBiWizardEnabled { set; }
        bool MigrateWizardEnabled { set; }
        bool DeviceProvisioningButtonEnabled { set; }
        bool ModifyAppLayersWizardEnabled { set; }
    }
}
