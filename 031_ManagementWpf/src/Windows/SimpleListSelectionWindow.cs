using System.Windows;
using Management.ClientCommon;
using Management.ClientCommon.Windows;

namespace Management.Wpf.Windows
{
    /// <summary>
    /// A list to pick from: OK closes the dialog with a true result once the presenter enabled it.
    /// </summary>
    public class SimpleListSelectionWindow : Window, IExtendedSimpleListSelectionWindow
    {
        private readonly DataListMiniControl list = new DataListMiniControl();
        private string description;
        private string windowTitle;
        private bool okEnable;
        private bool hideButtons;

        public SimpleListSelectionWindow()
        {
            Style = MirageResourceDictionary.WindowStyle;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Width = 600;
            Height = 450;
            Content = list;
        }

        public string Description
        {
            get { return description; }
            set
            {
                description = value;
                MirageResourceDictionary.SetDescription(GetTemplateChild, value);
            }
        }

        public string WindowTitle
        {
            get { return windowTitle; }
            set
            {
                windowTitle = value;
                Title = value;
                MirageResourceDictionary.SetWindowTitle(GetTemplateChild, value);
            }
        }

        public bool OkEnable
        {
            set
            {
                okEnable = value;
                var ok = MirageResourceDictionary.GetOkButton(GetTemplateChild);
                if (ok != null)
                    ok.IsEnabled = value;
            }
        }

        public IDataListContainerControl ContainerGridControl
        {
            get { return list; }
        }

        public bool HasOwner
        {
            get { return Owner != null; }
        }

        /// <summary>The list is shown for browsing only, without OK and Cancel.</summary>
        public void HideButtons()
        {
            hideButtons = true;
            MirageResourceDictionary.CollapseButtonsPanel(GetTemplateChild, true);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            WindowTitle = windowTitle;
            Description = description;
            MirageResourceDictionary.CollapseButtonsPanel(GetTemplateChild, hideButtons);
            var ok = MirageResourceDictionary.GetOkButton(GetTemplateChild);
            ok.IsEnabled = okEnable;
            ok.Click += (sender, e) => DialogResult = true;
        }
    }
}
