namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page on which the base layer a report compares against is chosen.
    /// </summary>
    public interface IBaseLayerSelectionPageForReport : IWizardPage
    {
    }
}
