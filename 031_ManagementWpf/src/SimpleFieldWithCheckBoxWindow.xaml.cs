/*
 * Extends the one-field dialog with a check box built in code and placed under the field. The base
 * constructor runs InitializeComponent first, so MainGrid already exists when the box is added.
 */
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Windows;

namespace Management.Wpf {
    /// <summary>
    /// A simple (one edit box) dialog box
    /// </summary>
    public class SimpleFieldWithCheckBoxWindow : SimpleFieldWindow, ISimpleFieldWithCheckBoxWindow {
        private readonly CheckBox checkBox;

        /// <summary>
        /// Constructor
        /// </summary>
        public SimpleFieldWithCheckBoxWindow(string title, string description, string label, string initialText, int maxLength, string checkBoxDesc)
            : this(title, description, label, initialText, null, maxLength, checkBoxDesc){}

        /// <summary>
        /// Constructor
        /// </summary>
        public SimpleFieldWithCheckBoxWindow (string title, string description, string label, string initialText, string defaultText, int maxLength, string checkBoxDesc)
            : base(title, description, label, initialText, defaultText, maxLength) {

            checkBox = new CheckBox
                           {
                               Margin = new Thickness(5,10,5,5),
                               Content = checkBoxDesc,
                               IsChecked = false
                           };

            // Placed in row 2 of MainGrid and spanning two columns, so the description can use the
            // grid's full width.
            Grid.SetRow(checkBox, 2);
            Grid.SetColumn(checkBox, 0);
            Grid.SetColumnSpan(checkBox, 2);
            MainGrid.Children.Add(checkBox);
        }

        public bool CheckBoxSelected
        {
            // IsChecked starts false and is only ever set from a bool here, so Value does not meet
            // null.
            get { return checkBox.IsChecked.Value; }
            set { checkBox.IsChecked = value; }
        }
    }
}
