using System.Drawing;
using System.Windows.Forms;

namespace Ralsalia.Desktop.Notification
{
    /// <summary>
    /// Shown while Windows asks to shut down and the service blocks it (an operation that must
    /// finish first); hidden once a shutdown is allowed.
    /// </summary>
    public class BootBlockGui : Form, IBootBlockGui
    {
        public BootBlockGui()
        {
            Text = Brand.GetBrandedProductName();
            Icon = NotificationResources.GetIcon("PendingIcon");
            ClientSize = new Size(380, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            Padding = new Padding(10);
            Controls.Add(new Label { Dock = DockStyle.Fill, Text = Brand.Rebrand(NotifyResources.BootBlockMessage) });
        }

        public void ShowGui()
        {
            Show();
            GuiUtils.BringToTop(this);
        }

        public void HideGui()
        {
            Hide();
        }
    }
}
