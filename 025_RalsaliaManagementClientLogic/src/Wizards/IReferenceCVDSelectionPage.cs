namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page on which the reference CVD is chosen.
    /// </summary>
    public interface IReferenceCVDSelectionPage : IWizardPage
    {
    }
}
