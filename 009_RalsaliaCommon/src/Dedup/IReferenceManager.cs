/*
 * Creates a copy for a file and reports the CreationResult outcome.
 */
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Common.Dedup
{
    public interface IReferenceManager
    {
        CreationResult CreateCopy(FileProperties properties);
    }
}
