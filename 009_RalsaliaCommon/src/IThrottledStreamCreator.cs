/*
 * Wraps an IFileStream in a throttled stream.
 */
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Common
{
    public interface IThrottledStreamCreator
    {
        IFileStream CreateThrottedStream(IFileStream stream);
    }
}
