namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page on which the snapshot is chosen.
    /// </summary>
    public interface ISnapshotSelectionPage : IWizardPage
    {
    }
}
