namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Creates the GUI notifiers, as IFileRegistry hands it out.
    /// </summary>
    public interface IGuiNotifierFactory
    {
    }
}
