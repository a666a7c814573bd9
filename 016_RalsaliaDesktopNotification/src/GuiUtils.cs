using System.Windows.Forms;

namespace Ralsalia.Desktop.Notification
{
    public class GuiUtils
    {
        public static void BringToTop(Form form)
        {
            if (form.WindowState == FormWindowState.Minimized)
            {
                form.WindowState = FormWindowState.Normal;
            }

            // According to some sources these steps
            // are required to be taken to bring a minimized
            // form active
            form.BringToFront();
            // Switching TopMost on and then off lifts the form above other windows without leaving
            // it pinned on top.
            form.TopMost = true;
            form.TopMost = false;
        }

		public static DialogResult ShowTopMostMessageBox(string text, string caption,
			MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			// A topmost owner form makes the message box open above other windows.
			var owner = new Form { TopMost = true };
			return MessageBox.Show(owner, text, caption, buttons, icon);
		}
    }
}
