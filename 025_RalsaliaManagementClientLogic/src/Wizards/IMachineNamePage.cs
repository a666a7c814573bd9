namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page on which the machine name and domain are set.
    /// </summary>
    public interface IMachineNamePage : IWizardPage
    {
    }
}
