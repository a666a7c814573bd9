namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page shows the assignment validation of the chosen devices.
    /// </summary>
    public interface IAssignmentValidationPage : IWizardPage
    {
    }
}
