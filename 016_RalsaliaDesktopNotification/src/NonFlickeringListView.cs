using System;
using System.Windows.Forms;

namespace Ralsalia.Desktop.Notification
{
    public class NonFlickeringListView : ListView
    {
        /// <summary>
        /// EnableNotifyMessage is required; without it OnNotifyMessage below is never called.
        /// </summary>
        public NonFlickeringListView()
        {
            // turn on double buffering
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            //  Listen for Notify messages
            this.SetStyle(ControlStyles.EnableNotifyMessage, true);
        }

        protected override void OnNotifyMessage(Message m)
        {
            /*
             A NotifyMessage is sent by the underlying control to the 
             form (or whatever control receives its notifications). We 
             want to filter out the Erase Background messages, but still 
             send other types of messages since some of their internal 
             functions require it. If you look at the base implementation, 
             it is full of empty functions for this reason. If one 
             behavior is desired the onus is on us to also allow all 
             other behaviors. In this way, we prevent repaints preformed 
             due to window rearranging. 
           */

            // Filter using the Hex value of the Enum message
            if(m.Msg != 0x14)
            {
                // Every notification except erase-background (0x14) still reaches the base
                // handler. Only erase-background is dropped, so the double-buffered paint is not
                // wiped before it draws.
                base.OnNotifyMessage(m);
            }
        }
    }
}
