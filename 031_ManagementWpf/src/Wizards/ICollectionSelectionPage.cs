namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page that selects a collection.
    /// </summary>
    public interface ICollectionSelectionPage : IWizardPage
    {
    }
}
