namespace Ralsalia.Server.Common.Management.Server.Services
{
    /// <summary>
    /// Selects the events an alarm handles.
    /// </summary>
    public class EventFilter
    {
    }
}
