using System.IO;

namespace Ralsalia.Net.Signatures
{
    /// <summary>
    /// This object represents a non-existestant file system record.
    /// </summary>
    public class CacheFileNotFound : FileNotFoundException
    {
    }
}
