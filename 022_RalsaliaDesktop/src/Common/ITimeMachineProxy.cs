using System;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// Client side of the service's time machine; disposing closes the connection.
    /// </summary>
    public interface ITimeMachineProxy : ITimeMachine, IDisposable
    {
    }
}
