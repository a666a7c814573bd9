namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page on which the way a reference CVD is created is chosen.
    /// </summary>
    public interface IRefCvdCreationTypeSelectionPage : IWizardPage
    {
    }
}
