namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard that compares the program files of a base layer and app layers.
    /// </summary>
    public interface IProgramFileDiffWizard : IProgramFileDiffWizardBase
    {
    }
}
