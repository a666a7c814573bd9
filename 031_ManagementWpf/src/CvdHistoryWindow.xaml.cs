/*
 * Code-behind for a WPF window that shows a list of CvdHistoryEventInfo items beside a details
 * pane, and reports user actions to a listener through events instead of loading data itself.
 * Selecting an item raises OnSelectionChanged, and the listener answers by calling one of the
 * Set...Details methods, which swap a property control into DetailsGrid. Toggling either checkbox
 * shows the loading indicator and raises IncludeExtraData with both current flags, F5 raises
 * OnRefresh and Ctrl+C raises OnCopy. An embedded image is loaded into a WinForms PictureBox once
 * the window has loaded, and that box and its host are disposed when the window is closed through
 * IManagementWindow.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Management.Common;
using System.Windows.Controls;
using System.Drawing;
using PictureBox = System.Windows.Forms.PictureBox;
using Image = System.Windows.Controls.Image;
using EventInfo = Ralsalia.Management.Common.EventInfo;

namespace Management.Wpf
{
    /// <summary>
    /// Interaction logic for CvdHistoryWindow.xaml
    /// </summary>
    public partial class CvdHistoryWindow : ICvdHistoryWindow
    {
        /// <summary>
        /// Both flags are kept here because every checkbox handler reports the pair together, not
        /// just the box that changed; both start false.
        /// </summary>
        private bool includeDebugEvents;
        private bool includeSteadyState;

        public event Action<bool, bool> IncludeExtraData;
        public event Action OnRefresh;
        public event Action OnCopy;
        public event Action<CvdHistoryEventInfo> OnSelectionChanged;

        public CvdHistoryWindow()
        {
            this.InitializeComponent();
            KeyDown += KeyboardOnKeyDown;
            Loaded += this.CvdHistoryWindowLoaded;
        }

        /// <summary>
        /// Loads the gifs of the page when window is loaded.
        /// </summary>
        /// <param name="sender">Object that called this method.</param>
        /// <param name="e">Routed event data.</param>
        void CvdHistoryWindowLoaded(object sender, RoutedEventArgs e)
        {
            LoadGifsFromResource(this.pictureBoxLoadingNormal);
        }

        private void InvokeOnCopy()
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the null check and the call cannot cause a null invocation.
            Action handler = OnCopy;
            if (handler != null)
                handler();
        }

        private void InvokeOnRefresh()
        {
            Action handler = OnRefresh;
            if (handler != null)
                handler();
        }

        /// <summary>
        /// These only toggle visibility; a filter change shows the indicator, and nothing here
        /// hides it again until ClearLoadingState is called.
        /// </summary>
        public void ClearLoadingState()
        {
            Loading.Visibility = Visibility.Hidden;
        }

        public void SetLoadingState()
        {
            Loading.Visibility = Visibility.Visible;
        }

        public void SetTransactionDetails(TransactionInfo transaction, IList<SubTransactionInfo> subTrans)
        {
            // Each details setter builds a fresh property control and hands it to SetItemDetails,
            // which replaces whatever was shown before.
            var control = new TransactionPropsControl { Transaction = transaction, SubTrans = subTrans };
            SetItemDetails(control);
        }

        public void SetEventDetails(EventInfo eventInfo, string eventException)
        {
            var control = new EventPropsControl { Event = eventInfo, Exception = eventException };
            SetItemDetails(control);
        }

        public void ClearItemDetails()
        {
            // Passing null makes SetItemDetails show the "no data" label, not an empty pane.
            SetItemDetails(null);
        }

        public void SetItemsSource(IList<CvdHistoryEventInfo> cvdHistoryEventInfoList)
        {
            AllListView.ItemsSource = cvdHistoryEventInfoList;
            // Selecting index 0 raises the list's SelectionChanged, so a non-empty list at once
            // reports its first item through OnSelectionChanged; with an empty list the selection
            // handler sees a null item and the details pane is left as it was.
            if (cvdHistoryEventInfoList.Count > 0)
            {
                AllListView.SelectedIndex = 0;
            }
        }

        public void SetAuditEventDetails(AuditEventInfo auditEventInfo)
        {
            var control = new AuditEventPropsControl { Event = auditEventInfo };
            SetItemDetails(control);
        }

        public void SetAlarmDetails(AlarmInfo alarmInfo)
        {
            var control = new AlarmPropsControl { Alarm = alarmInfo };
            SetItemDetails(control);
        }

        public UIElement ListViewControl
        {
            get { return (UIElement)AllListView; }
        }

        public void SetItemDetails(UIElement detailsControl)
        {
            if (detailsControl == null)
                detailsControl = CreateNoDetailsView();
            UIElementCollection children = ((Panel)DetailsGrid).Children;
            // Only the first child is removed, so this relies on DetailsGrid holding just the one
            // details control, which the new control then replaces.
            if (children.Count > 0)
                children.RemoveAt(0);
            children.Add(detailsControl);
        }

        private static UIElement CreateNoDetailsView()
        {
            return new Label { Content = ManagementStrings.ThereIsNoDataToShow(), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }

        public string WindowTitle
        {
            get
            {
                return this.Title;
            }
            set
            {
                this.Title = value;
            }
        }

        public IList<CvdHistoryEventInfo> SelectedItems
        {
            get
            {
                // The live selection is copied into a new list, so callers get a snapshot that
                // later selection changes do not alter.
                var selectedItems = ((ListView)ListViewControl).SelectedItems;
                var result = new List<CvdHistoryEventInfo>(selectedItems.Count);
                foreach (CvdHistoryEventInfo cvdHistoryEventInfo in selectedItems)
                {
                    result.Add(cvdHistoryEventInfo);
                }
                return result;
            }
        }

        public ICVDCommentControl CvdCommentControl
        {
            get
            {
                return CvdComment;
            }
        }

        private void InvokeExtraDataFilter()
        {
            // The indicator is shown before the listener runs; arguments go steady-state first,
            // then debug events, e.g. only the debug box checked gives (false, true).
            SetLoadingState();
            Action<bool, bool> handler = IncludeExtraData;
            if (handler != null)
                handler(includeSteadyState, includeDebugEvents);
        }

        private void IncludeSteadyStateCheckBoxChecked(object sender, RoutedEventArgs e)
        {
            includeSteadyState = true;
            InvokeExtraDataFilter();
        }

        private void IncludeSteadyStateCheckBoxUnchecked(object sender, RoutedEventArgs e)
        {
            includeSteadyState = false;
            InvokeExtraDataFilter();
        }

        private void IncludeDebugEventsCheckBoxChecked(object sender, RoutedEventArgs e)
        {
            includeDebugEvents = true;
            InvokeExtraDataFilter();
        }

        private void IncludeDebugEventsCheckBoxUnchecked(object sender, RoutedEventArgs e)
        {
            includeDebugEvents = false;
            InvokeExtraDataFilter();
        }

        private void KeyboardOnKeyDown(object sender, KeyEventArgs e)
        {
            // F5 is checked first; Ctrl+C counts only when Control is the sole modifier, so
            // Ctrl+Shift+C does not raise OnCopy.
            if (e.Key == Key.F5)
            {
                InvokeOnRefresh();
            }
            else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
            {
                InvokeOnCopy();
            }
        }

        void IManagementWindow.Close()
        {
            // The unqualified Close below is the Window method, not this explicit interface
            // member, so the call does not recurse.
            this.loadingNormalPictureHost.Dispose();
            this.pictureBoxLoadingNormal.Dispose();
            CvdCommentControl.Close();
            Close();
        }

        /// <summary>
        /// Load the gif from the embedded resources.
        /// </summary>
        /// <param name="pictureLoadingNormal">Host for this image storing.</param>
        public static void LoadGifsFromResource(PictureBox pictureLoadingNormal)
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            string[] asn = currentAssembly.GetManifestResourceNames();
            string nameString = "";
            // The loop does not stop at a match, so if several resource names contain
            // "loadingNormal" the last one listed is used.
            foreach (string s in asn)
            {
                if (s.Contains("loadingNormal"))
                {
                    nameString = s;
                }
            }

            {
                var stream = currentAssembly.GetManifestResourceStream(nameString);
                // The image is set only when a stream comes back; otherwise the picture box keeps
                // what it had.
                if (stream != null)
                {
                    pictureLoadingNormal.Image = System.Drawing.Image.FromStream(stream);
                }
            }
        }

        private void AllListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared, and then no event is raised.
            var item = (CvdHistoryEventInfo)((ListView)ListViewControl).SelectedItem;
            if (item == null)
                return;

            if (OnSelectionChanged != null)
                OnSelectionChanged(item);
        }
    }
}
