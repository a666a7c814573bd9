namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page that takes the license key.
    /// </summary>
    public interface ILicenseKeyPage : IWizardPage
    {
    }
}
