namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page on which the enforce type is chosen.
    /// </summary>
    public interface IEnforceTypeControlPage : IWizardPage
    {
    }
}
