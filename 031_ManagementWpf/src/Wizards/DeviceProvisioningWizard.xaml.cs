using Management.ClientCommon.Wizards;

namespace Management.Wpf.Wizards
{
	/// <summary>
	/// Interaction logic for Device Provisioning Wizard.
	/// </summary>
	public partial class DeviceProvisioningWizard : WizardWindow, IDeviceProvisioningWizard
	{
		/// <summary>
		/// Builds the pages declared in XAML; page order there sets the step order of the wizard.
		/// </summary>
		public DeviceProvisioningWizard()
		{
			InitializeComponent();
		}
	}
}
