namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The agent's cache, as IFileRegistry hands it out.
    /// </summary>
    public interface IAgentCache
    {
    }
}
