using System;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// A failure of the server's storage layer, which event loggers report as an event. The
    /// server parts that throw it add the codes it carries.
    /// </summary>
    public class StorageException : Exception
    {
    }
}
