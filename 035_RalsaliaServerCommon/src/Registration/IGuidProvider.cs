using System;

namespace Ralsalia.Server.Common.Registration
{
    /// <summary>
    /// Keeps a GUID that identifies a server node or a storage. Reading StoredGuid when none is
    /// stored throws GuidException.
    /// </summary>
    public interface IGuidProvider
    {
        Guid StoredGuid { get; set; }
    }
}
