/*
 * Declares no members, so WizardPage supplies what IDevicePropsPage and IWizardPage require.
 */
namespace Management.Wpf.Wizards
{
    public class DevicePropsPage : WizardPage, Management.ClientCommon.Wizards.IDevicePropsPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public DevicePropsPage()
        {
        }
    }
}
