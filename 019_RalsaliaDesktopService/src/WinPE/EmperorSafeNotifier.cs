/*
 * WinPE variant of the thread-safe notifier. Its user profile is always null, and its reboot
 * announcement returns at once as not cancelled without contacting the wrapped notifier.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service.WinPE
{
    public class EmperorSafeNotifier : ThreadSafeNotifier
    {
        public override UserProfile GetUserProfile()
        {
            return null;
        }

        public override void UnsafeAnnounceReboot(RebootRequestType requestType, bool timeoutEnabled, out bool cancelled)
        {
            cancelled = false;
        }
    }
}
