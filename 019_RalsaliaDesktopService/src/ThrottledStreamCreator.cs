/*
 * Wraps a file stream in FileStreamWithAction together with a callback that calls ThrottleIo on
 * the shared throttler; the instance method forwards to the static one so both paths wrap the
 * stream the same way.
 */
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Desktop.Service
{
    public class ThrottledStreamCreator : IThrottledStreamCreator
    {
        public IFileStream CreateThrottedStream(IFileStream stream)
        {
            return CreateThrottledStream(stream);
        }

        public static IFileStream CreateThrottledStream(IFileStream stream)
        {
            return new FileStreamWithAction(stream, () => T.Self.GetThrottler().ThrottleIo());
        }
    }
}
