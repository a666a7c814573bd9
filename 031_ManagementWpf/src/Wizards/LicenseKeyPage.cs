/*
 * Page with an empty body; WizardPage provides everything ILicenseKeyPage and IWizardPage expect.
 */
namespace Management.Wpf.Wizards
{
    public class LicenseKeyPage : WizardPage, Management.ClientCommon.Wizards.ILicenseKeyPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public LicenseKeyPage()
        {
        }
    }
}
