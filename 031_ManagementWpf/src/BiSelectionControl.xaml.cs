/*
 * A WPF view control that shows a warning text, lets its caller show, hide and enable a
 * program-files diff button, and raises ExportProgramFilesDiffClick when that button is clicked.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Point = System.Windows.Point;

namespace Management.Wpf
{
    /// <summary>
    /// Interaction logic for BiSelectionControl.xaml
    /// </summary>
    public partial class BiSelectionControl : UserControl, IBiSelectionControl
    {
        private Action _exportProgramFilesDiff;

        public event Action ExportProgramFilesDiffClick
        {
            add {_exportProgramFilesDiff = (Action)Delegate.Combine(_exportProgramFilesDiff, value); }
            remove { _exportProgramFilesDiff = (Action)Delegate.Remove(_exportProgramFilesDiff, value); }
        }
        public BiSelectionControl()
        {
            InitializeComponent();
        }

        public string Warning { set { CvdCountWarning.Text = value; } }

        /// <summary>
        /// Hiding collapses the surrounding grid so it takes no layout space, while the button
        /// itself is only Hidden inside it.
        /// </summary>
        public void ShowProgramFilesDiffButton(bool show)
        {
            ProgramFilesGrid.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            ProgramFilesDiffButton.Visibility = show ? Visibility.Visible : Visibility.Hidden;
        }

        public bool ProgramFilesDiffButtonEnable { set { ProgramFilesDiffButton.IsEnabled = value; } }

        private void ProgramFilesDiffClick(object sender, RoutedEventArgs e)
        {
            // Copying the delegate first keeps the null check and the call consistent if a handler
            // is removed in between.
            Action evt = _exportProgramFilesDiff;
            if (evt != null)
            {
                evt();
            }
        }
    }
}
