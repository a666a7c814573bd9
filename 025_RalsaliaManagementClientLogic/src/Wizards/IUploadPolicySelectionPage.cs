namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page on which the upload policy is chosen.
    /// </summary>
    public interface IUploadPolicySelectionPage : IWizardPage
    {
    }
}
