namespace Ralsalia.Agent
{
    /// <summary>
    /// Statistics contexts of the agent's channels; transport counters are kept per context.
    /// </summary>
    public enum StatChannelReferenceNumbers
    {
        ClientToServer = 1
    }
}
