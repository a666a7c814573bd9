/*
 * Wraps a WPF Window as a Windows Forms CommonDialog so it can be shown modally under a Win32
 * owner handle. RunDialog sets that handle as the window's interop owner, shows the window modally
 * and reports whether its result was true. Disposal disposes the window only if it implements
 * IDisposable.
 */
using System.Windows.Interop;
using System.Windows.Forms;
using System.Windows;

namespace Ralsalia.Management
{
    public class WpfModalWindow : CommonDialog
    {

        private readonly Window window;
        private WindowInteropHelper helper;

        public WpfModalWindow(Window window)
        {
            this.window = window;
        }

        public Window Window
        {
            get { return window; }
        }

        public bool? DialogResult
        {
            get { return window.DialogResult; }
        }

        public override void Reset()
        {
        }

        protected override bool RunDialog(System.IntPtr hwndOwner)
        {
            this.helper = new WindowInteropHelper(this.window)
            {
                Owner = hwndOwner
            };

            var result = this.window.ShowDialog();
            // Both a null result and false return false; only an explicit true returns true.
            if (result.GetValueOrDefault() && result.HasValue)
                return true;

            return false;
        }

        protected override void Dispose(bool disposing)
        {
        var disposable = this.window as System.IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
