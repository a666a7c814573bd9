using Ralsalia.Common.FileSystem;

namespace Ralsalia.Common
{
    // A thorttled stream creator that doesn't throttle anything. 
    public class NonThrottledStreamCreator : IThrottledStreamCreator
    {
        public IFileStream CreateThrottedStream(IFileStream stream)
        {
            return stream;
        }
    }
}
