using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Management.ClientCommon.Wizards;
using Ralsalia.Common;

namespace Management.Wpf.Wizards
{
    /// <summary>
    /// The wizard control of a WizardWindow: holds the WizardPages declared in XAML, shows one at
    /// a time with its caption, description and validation message, and steps through the enabled
    /// pages with Back, Next, Finish and Cancel.
    /// </summary>
    [ContentProperty("Pages")]
    public class Wizard : UserControl, IWizard
    {
        private readonly Dictionary<IWizardPage, KeyValuePair<WizardStatus, string>> validation =
            new Dictionary<IWizardPage, KeyValuePair<WizardStatus, string>>();
        private readonly TextBlock captionText = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(8, 8, 8, 0) };
        private readonly TextBlock descriptionText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 2, 8, 8) };
        private readonly TextBlock statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4, 8, 4) };
        private readonly ContentPresenter pageHost = new ContentPresenter { Margin = new Thickness(8) };
        private readonly Button backButton = new Button { Content = "< Back" };
        private readonly Button nextButton = new Button { Content = "Next >" };
        private readonly Button finishButton = new Button { Content = "Finish" };
        private readonly Button cancelButton = new Button { Content = ManagementStrings.Cancel(), IsCancel = true };
        private string windowTitleBaseText;

        public Wizard()
        {
            Pages = new ObservableCollection<WizardPage>();
            Pages.CollectionChanged += PagesChanged;

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8) };
            foreach (var button in new[] { backButton, nextButton, finishButton, cancelButton })
            {
                button.MinWidth = 75;
                button.Margin = new Thickness(4, 0, 0, 0);
                buttons.Children.Add(button);
            }
            backButton.Click += (s, e) => Navigate(Neighbour(-1));
            nextButton.Click += (s, e) => Navigate(Neighbour(1));
            finishButton.Click += (s, e) => DoFinish();
            cancelButton.Click += (s, e) => Raise(OnCancel);

            var layout = new DockPanel();
            var header = new StackPanel();
            header.Children.Add(captionText);
            header.Children.Add(descriptionText);
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(buttons, Dock.Bottom);
            DockPanel.SetDock(statusText, Dock.Bottom);
            layout.Children.Add(header);
            layout.Children.Add(buttons);
            layout.Children.Add(statusText);
            layout.Children.Add(pageHost);
            Content = layout;

            Loaded += (s, e) =>
            {
                if (CurrentPage == null)
                    Navigate((WizardPage)GetFirstPage());
            };
        }

        /// <summary>
        /// The pages in step order, as declared in XAML.
        /// </summary>
        public ObservableCollection<WizardPage> Pages { get; private set; }

        /// <summary>
        /// The page shown now; null until the wizard is first loaded.
        /// </summary>
        public WizardPage CurrentPage { get; private set; }

        public event Action<object> OnCancel;

        public event Action<object> OnFinish;

        public event PageEventHandler Preview;

        public string WindowTitleBaseText
        {
            get { return windowTitleBaseText; }
            set { windowTitleBaseText = value; UpdateSelectedPage(); }
        }

        public IWizardPage GetFirstPage()
        {
            return Pages.FirstOrDefault(p => p.IsEnabled);
        }

        public IWizardPage GetPage<TPageType>() where TPageType : IWizardPage
        {
            return Pages.FirstOrDefault(p => p.Is<TPageType>());
        }

        public void SetPageEnabled<TPageType>(bool enabled) where TPageType : IWizardPage
        {
            foreach (var page in Pages.Where(p => p.Is<TPageType>()))
                page.IsEnabled = enabled;
            UpdateSelectedPage();
        }

        public void ValidatePage(WizardStatus status, IWizardPage page, string message)
        {
            validation[page] = new KeyValuePair<WizardStatus, string>(status, message);
            if (page == CurrentPage)
                UpdateSelectedPage();
        }

        /// <summary>
        /// A page that was never validated counts as OK; OK and Warning let the user go on.
        /// </summary>
        public WizardStatus GetStatus(IWizardPage page)
        {
            KeyValuePair<WizardStatus, string> entry;
            return validation.TryGetValue(page, out entry) ? entry.Key : WizardStatus.OK;
        }

        public void UpdateSelectedPage()
        {
            var page = CurrentPage;
            if (page == null)
                return;

            KeyValuePair<WizardStatus, string> entry;
            validation.TryGetValue(page, out entry);
            var status = GetStatus(page);
            bool valid = status == WizardStatus.OK || status == WizardStatus.Warning;
            bool hasNext = Neighbour(1) != null;

            captionText.Text = page.Caption;
            descriptionText.Text = page.Description;
            statusText.Text = entry.Value;
            statusText.Foreground = status == WizardStatus.Error ? Brushes.Red
                : status == WizardStatus.Warning ? Brushes.DarkOrange : SystemColors.ControlTextBrush;

            backButton.IsEnabled = page.PrevButtonEnabled ?? Neighbour(-1) != null;
            nextButton.IsEnabled = (page.NextButtonEnabled ?? valid) && hasNext;
            finishButton.IsEnabled = page.FinishButtonEnabled ?? (valid && !hasNext);

            var window = Window.GetWindow(this);
            if (window != null && windowTitleBaseText != null)
                window.Title = string.IsNullOrEmpty(page.Caption) ? windowTitleBaseText : windowTitleBaseText + " - " + page.Caption;
        }

        /// <summary>
        /// Shows the page after its Selecting and the wizard's Preview handlers have run.
        /// </summary>
        public void Navigate(WizardPage page)
        {
            if (page == null)
                return;
            page.RaiseSelecting();
            var preview = Preview;
            if (preview != null)
                preview(page);
            CurrentPage = page;
            pageHost.Content = page;
            UpdateSelectedPage();
        }

        public void DoFinish()
        {
            if (CurrentPage != null)
                CurrentPage.RaiseFinish();
            Raise(OnFinish);
        }

        /// <summary>
        /// The nearest enabled page after (1) or before (-1) the current one, or null.
        /// </summary>
        private WizardPage Neighbour(int direction)
        {
            int index = Pages.IndexOf(CurrentPage);
            for (int i = index + direction; i >= 0 && i < Pages.Count; i += direction)
            {
                if (Pages[i].IsEnabled)
                    return Pages[i];
            }
            return null;
        }

        private void Raise(Action<object> handler)
        {
            if (handler != null)
                handler(this);
        }

        private void PagesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (WizardPage page in e.OldItems)
                {
                    page.Owner = null;
                    RemoveLogicalChild(page);
                }
            }
            if (e.NewItems != null)
            {
                foreach (WizardPage page in e.NewItems)
                {
                    page.Owner = this;
                    // Logical children, so that bindings by ElementName inside the pages resolve
                    // before a page is shown.
                    AddLogicalChild(page);
                    page.IsEnabledChanged += (s, args) => UpdateSelectedPage();
                }
            }
        }

        protected override IEnumerator LogicalChildren
        {
            get { return new object[] { Content }.Concat(Pages.Cast<object>()).GetEnumerator(); }
        }
    }
}
