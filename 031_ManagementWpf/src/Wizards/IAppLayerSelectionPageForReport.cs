namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page that selects the app layers a report covers.
    /// </summary>
    public interface IAppLayerSelectionPageForReport : IWizardPage
    {
    }
}
