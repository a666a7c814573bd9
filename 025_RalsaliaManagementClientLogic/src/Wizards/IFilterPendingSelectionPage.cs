namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page on which the pending devices are chosen through a filter.
    /// </summary>
    public interface IFilterPendingSelectionPage : IWizardPage
    {
    }
}
