namespace Ralsalia.Server.Common.Environments
{
    /// <summary>
    /// The server's load indicator; the environment's interface asks nothing of it yet.
    /// </summary>
    public class LoadIndicator : ILoadIndicator
    {
    }
}
