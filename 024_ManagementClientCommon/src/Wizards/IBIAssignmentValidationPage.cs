namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page that shows the assignment validation of the chosen layers.
    /// </summary>
    public interface IBIAssignmentValidationPage : IWizardPage
    {
    }
}
