namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page that shows the chosen device's properties.
    /// </summary>
    public interface IDevicePropsPage : IWizardPage
    {
    }
}
