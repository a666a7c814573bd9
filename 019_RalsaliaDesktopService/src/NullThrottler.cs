/*
 * Satisfies IThrottler with methods that all do nothing, so IO throttling and transfer
 * notifications have no effect.
 */
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class NullThrottler : IThrottler
    {
        public void ThrottleIo()
        {
        }

        public void Disable()
        {
        }

        public void NotifyTransferEndedAndEnable()
        {
        }

        public void NotifyUploadingState()
        {
        }

        public void NotifyTransferEnded()
        {
        }
    }
}
