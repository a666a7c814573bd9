using System;
using System.Windows.Controls;
using Management.ClientCommon.Controls;

namespace Management.Wpf.Windows
{
    /// <summary>
    /// A web page in the console: each show opens the primary page, and the fallback page when
    /// there is no primary one or it fails to load.
    /// </summary>
    public class BrowserControl : UserControl, IBrowserControl
    {
        private readonly WebBrowser browser = new WebBrowser();
        private Uri primary;
        private Uri fallback;

        public BrowserControl()
        {
            Content = browser;
            browser.Navigated += (sender, e) =>
            {
                // A page that failed to load leaves no document; then the fallback is shown.
                if (e.Uri == primary && browser.Document == null && fallback != null)
                    browser.Navigate(fallback);
            };
        }

        public event Action OnRefresh;

        public event Action OnCopy;

        public string ViewName
        {
            set { }
        }

        public void SetTargets(Uri primary, Uri fallback)
        {
            this.primary = primary;
            this.fallback = fallback;
        }

        public void OnShow()
        {
            Uri target = primary ?? fallback;
            if (target == null)
                return;
            try
            {
                browser.Navigate(target);
            }
            catch (Exception)
            {
                if (fallback != null && target != fallback)
                    browser.Navigate(fallback);
            }
        }
    }
}
