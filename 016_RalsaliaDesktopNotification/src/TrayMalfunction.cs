/*
 * Switches the notification GUI into the malfunction state by sending it a new status with only
 * its state set.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Notification
{
    public class TrayMalfunction
    {
        public static void SetMalfunctionGui(string messageName)
        {
            INotifyGui gui = T.Self.GetNotifyGui();
            var st = new DesktopServiceStatus();
            st.state = DesktopState.Malfunction;
            gui.SetStatus(st);
        }
    }
}
