using System;

namespace Ralsalia.Net.Signatures
{
    /// <summary>
    /// This object represents a corrupt file system record.
    /// </summary>
    public class CacheFileInvalid : Exception
    {
    }
}
