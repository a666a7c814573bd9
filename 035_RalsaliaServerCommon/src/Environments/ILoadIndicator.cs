namespace Ralsalia.Server.Common.Environments
{
    /// <summary>
    /// How loaded the server is, as the environment exposes it.
    /// </summary>
    public interface ILoadIndicator
    {
    }
}
