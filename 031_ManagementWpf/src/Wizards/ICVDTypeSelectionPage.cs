namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page that chooses the kind of CVD.
    /// </summary>
    public interface ICVDTypeSelectionPage : IWizardPage
    {
    }
}
