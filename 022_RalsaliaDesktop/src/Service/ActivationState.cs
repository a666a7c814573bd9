namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Whether the machine is activated, as the service tells its client.
    /// </summary>
    public enum ActivationState
    {
    }
}
