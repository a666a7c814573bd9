/*
 * A WPF user control acting as a passive view: it renders counter rows supplied by its caller and
 * turns user actions into events (history toggle, counter-filter click, F5 refresh, copy) that
 * subscribers handle. Rows arrive through AddCounterFilter and are routed into one of three panels
 * by location, and a click on a row's caption sends its code back out through
 * OnCounterFilterClick. ClearCounterFilters empties all three panels, so callers rebuilding the
 * counters call it first. Each event keeps its own backing delegate, and the invoke helpers copy
 * it to a local before the null check and call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Management.ClientCommon;
using Management.ClientCommon.Windows;
using Ralsalia.Common.SerializedObjects;


namespace Management.Wpf
{
    /// <summary>
    /// Interaction logic for BIDeploymentControl.xaml
    /// </summary>
    public partial class BIDeploymentControl : UserControl, IBIDeploymentControl
    {
        private Action<bool> _showHistoryClick;
        private Action<AssignmentStatus> _onCounterFilterClick;
        private Action _onRefresh;
        private Action _onCopy;

        /// <summary>
        /// Explicit add/remove accessors store subscribers in the private field so the Invoke
        /// helpers can read and raise it directly.
        /// </summary>
        public event Action<bool> ShowHistoryClick
        {
            add { _showHistoryClick = (Action<bool>)Delegate.Combine(_showHistoryClick, value); }
            remove { _showHistoryClick = (Action<bool>)Delegate.Remove(_showHistoryClick, value); }
        }

        public event Action<AssignmentStatus> OnCounterFilterClick
        {
            add { _onCounterFilterClick = (Action<AssignmentStatus>)Delegate.Combine(_onCounterFilterClick, value); }
            remove { _onCounterFilterClick = (Action<AssignmentStatus>)Delegate.Remove(_onCounterFilterClick, value); }
        }

        /// <summary>
        /// Inverse of the "show only current assignments" checkbox: checked gives false, unchecked
        /// gives true, and an indeterminate (null) box counts as showing history; setting true
        /// unchecks it.
        /// </summary>
        public bool ShowingHistory
        {
            get
            {
                if (ShowOnlyCurrentAssignmentsCheckBox.IsChecked == null)
                {
                    return true;
                }
                return !ShowOnlyCurrentAssignmentsCheckBox.IsChecked.Value;
            }
            set { ShowOnlyCurrentAssignmentsCheckBox.IsChecked = !value; }
        }

        public event Action OnRefresh
        {
            add { _onRefresh = (Action)Delegate.Combine(_onRefresh, value); }
            remove { _onRefresh = (Action)Delegate.Remove(_onRefresh, value); }
        }

        public event Action OnCopy
        {
            add { _onCopy = (Action)Delegate.Combine(_onCopy, value); }
            remove { _onCopy = (Action)Delegate.Remove(_onCopy, value); }
        }

        void InvokeOnCopy()
        {
            // Reading the field once into a local means a handler removed between the null check
            // and the call cannot leave a null delegate to invoke.
            Action evt = _onCopy;
            if (evt != null)
            {
                evt();
            }
        }

        public string ViewName { set { } }

        public BIDeploymentControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// AddCounterFilter never checks for existing rows, so adding again without clearing first
        /// stacks duplicate rows.
        /// </summary>
        public void ClearCounterFilters()
        {
            CountFiltersTotalPanel.Children.Clear();
            CountFiltersInProgressPanel.Children.Clear();
            CountFiltersFinalStatePanel.Children.Clear();
        }

        public IDataListContainerControl BIListContainerControl
        {
            get { return mainControl; }
        }

        void InvokeOnCounterFilterClick(AssignmentStatus code)
        {
            Action<AssignmentStatus> evt = _onCounterFilterClick;
            if (evt != null)
            {
                evt(code);
            }
        }

        /// <summary>
        /// Builds a horizontal row whose first part is a clickable, underlined blue caption
        /// followed by ": " and whose second part is plain text; caption "Failed" with linkText "4"
        /// shows "Failed: 4". Only the caption responds to clicks.
        /// </summary>
        public void AddCounterFilter(int code, string caption, string linkText, BIAssignmentWindowCounterLocations location, bool highlight)
        {
            StackPanel stackPanel = new StackPanel{Orientation = Orientation.Horizontal};

            TextBlock captionTextBlock = new TextBlock
                                             {
                                                 Text = caption + ": ",
                                                 FontSize = 13,
                                                 TextDecorations = TextDecorations.Underline,
                                                 Foreground = Brushes.Blue,
                                                 Cursor = Cursors.Hand
                                             };
            TextBlock linkTextBlock = new TextBlock
                                          {
                                              Text = linkText,
                                              FontSize = 13
                                          };

            // The int code is captured now and cast to AssignmentStatus only when the caption is
            // clicked, so it must match an AssignmentStatus value for handlers to interpret it.
            captionTextBlock.MouseDown += (sender, args) => InvokeOnCounterFilterClick((AssignmentStatus)code);
            stackPanel.Children.Add(captionTextBlock);
            stackPanel.Children.Add(linkTextBlock);
            stackPanel.Margin = new Thickness(0, 3, 0, 3);
            // FontWeight is set on the panel and inherited by both TextBlocks, so a highlighted
            // row is bold throughout.
            if (highlight)
                stackPanel.SetValue(TextBlock.FontWeightProperty, FontWeights.Black);

            // A location outside these three cases builds the row but adds it nowhere, so it never
            // appears.
            switch (location)
            {
                case BIAssignmentWindowCounterLocations.Total:
                    CountFiltersTotalPanel.Children.Add(stackPanel);
                    break;
                case BIAssignmentWindowCounterLocations.InProgress:
                    CountFiltersInProgressPanel.Children.Add(stackPanel);
                    break;
                case BIAssignmentWindowCounterLocations.Completed:
                    CountFiltersFinalStatePanel.Children.Add(stackPanel);
                    break;
            }
        }

        /// <summary>
        /// The show and hide buttons share one event, differing only in the bool passed.
        /// </summary>
        void ShowHistoryButtonClick(object sender, RoutedEventArgs e)
        {
            InvokeShowHistoryClick(true);
        }

        void HideHistoryButtonClick(object sender, RoutedEventArgs e)
        {
            InvokeShowHistoryClick(false);
        }

        void InvokeShowHistoryClick(bool showHistory)
        {
            Action<bool> evt = _showHistoryClick;
            if (evt != null)
            {
                evt(showHistory);
            }
        }

        void WindowKeyDown(object sender, KeyEventArgs e)
        {
            // Only F5 requests a refresh; every other key is ignored.
            if (e.Key != Key.F5)
                return;

            if (_onRefresh != null) _onRefresh();
        }
        /// <summary>
        /// Cleanup all managed resources not handled by other control events (i.e. Unloaded, Closed)
        /// </summary>
        public void Dispose()
        {
        }
    }
}
