namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page that selects one base layer from a plain list.
    /// </summary>
    public interface ISimpleBISelectionPage : IWizardPage
    {
    }
}
