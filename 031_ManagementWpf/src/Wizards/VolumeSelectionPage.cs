/*
 * Empty page class; everything IVolumeSelectionPage and IWizardPage require comes from the
 * WizardPage base.
 */
namespace Management.Wpf.Wizards
{
    public class VolumeSelectionPage : WizardPage, Management.ClientCommon.Wizards.IVolumeSelectionPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public VolumeSelectionPage()
        {
        }
    }
}
