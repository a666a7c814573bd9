/*
 * A ListBox restyled as a drop-down that can show several selections in one label. Template parts
 * supply the label text block and the popup, and the label is rebuilt whenever the template is
 * applied or the selection changes. While the drop-down is open, mouse presses are handled here.
 * In multiple mode a click toggles the item under the pointer. In single mode the item under the
 * pointer is picked on mouse-up and the drop-down closes. Return toggles the drop-down.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Management.Wpf.Controls {
    [TemplatePart(Name = "PART_popup", Type = typeof(Popup))]
    [TemplatePart(Name = "PART_labelTextBlock", Type = typeof(TextBlock))]
    public class MultiComboBox : ListBox {

        public static readonly DependencyProperty MaxDropDownHeightProperty;

        public static readonly DependencyProperty IsDropDownOpenProperty;
        private TextBlock labelTextBlock;

        private Popup popup;

        static MultiComboBox() {
            // AddOwner reuses ComboBox's MaxDropDownHeight property and its metadata instead of
            // registering a new property.
            MaxDropDownHeightProperty = ComboBox.MaxDropDownHeightProperty.AddOwner(typeof(MultiComboBox));
            IsDropDownOpenProperty =
                DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(MultiComboBox));
            // Makes WPF look up a default style keyed on MultiComboBox rather than using the
            // ListBox style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MultiComboBox),
                new FrameworkPropertyMetadata(typeof(MultiComboBox)));
        }

        public double MaxDropDownHeight {
            set { SetValue(MaxDropDownHeightProperty, value); }
            get { return (double)GetValue(MaxDropDownHeightProperty); }
        }

        public bool IsDropDownOpen {
            set { SetValue(IsDropDownOpenProperty, value); }
            get { return (bool)GetValue(IsDropDownOpenProperty); }
        }

        /// <summary>
        /// This text is placed between selected items in the label. A null separator adds nothing.
        /// </summary>
        public string DisplaySeparator { get; set; }

        public override void OnApplyTemplate() {
            base.OnApplyTemplate();

            // Either part may be missing from the template, which leaves the field null. With no
            // label block, LoadLabelContents returns without doing anything.
            labelTextBlock = Template.FindName("PART_labelTextBlock", this) as TextBlock;
            popup = Template.FindName("PART_popup", this) as Popup;
            LoadLabelContents();
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e) {
            base.OnSelectionChanged(e);
            LoadLabelContents();
        }

        protected override void OnPreviewMouseUp(MouseButtonEventArgs e) {
            base.OnMouseUp(e);

            // Single-selection mode: need to determine the item that has been selected
            if (SelectionMode == SelectionMode.Single && IsDropDownOpen) {
                foreach (object item in Items) {
                    // Items with no generated container yield null and are skipped.
                    ListBoxItem lbitem = (ListBoxItem)ItemContainerGenerator.ContainerFromItem(item);

                    if (lbitem != null && lbitem.IsMouseOver) {
                        SelectedItem = item;
                        IsDropDownOpen = false;
                        break;
                    }
                }
            }
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e) {
            if (!IsDropDownOpen) {
                return;
            }

            // Marking the press as handled keeps the ListBox's own selection logic from running
            // while the drop-down is open.
            e.Handled = true;

            // Multiple selection mode: need to toggle the IsSelected property of item
            if (SelectionMode != SelectionMode.Single) {
                foreach (object item in Items) {
                    ListBoxItem lbitem = (ListBoxItem)ItemContainerGenerator.ContainerFromItem(item);

                    if (lbitem != null && lbitem.IsMouseOver) {
                        lbitem.IsSelected = !lbitem.IsSelected;
                        return;
                    }
                }

                // Clicking on the scrollbar should not close the popup
                if (popup.Child.IsMouseOver) {
                    e.Handled = false;
                }
            }
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.Key == Key.Return) {
                IsDropDownOpen = !IsDropDownOpen;
                e.Handled = true;
            } else {
                base.OnKeyDown(e);
            }
        }

        public void LoadLabelContents() {
            if (labelTextBlock == null) {
                return;
            }

            // Items are sorted by their ToString text. For example, selected items "b" and "a"
            // with separator ", " give the label "a, b".
            if (SelectionMode != SelectionMode.Single && SelectedItems != null) {
                StringBuilder labelText = new StringBuilder();
                var items = new List<string>(SelectedItems.Count);
                foreach (object item in SelectedItems) {
                    items.Add(item.ToString());
                }
                items.Sort();
                for (int i = 0; i < items.Count; i++) {
                    labelText.Append(items[i]);
                    // No separator goes after the last item. SelectedItems.Count equals
                    // items.Count here because items was filled from it.
                    if (i < SelectedItems.Count - 1) {
                        labelText.Append(DisplaySeparator);
                    }
                }
                SetLabelText(labelText.ToString());
            } else {
                if (SelectedItem != null) {
                    SetLabelText(SelectedItem.ToString());
                } else {
                    SetLabelText(string.Empty);
                }
            }
        }

        private void SetLabelText(string labelContent) {
            labelTextBlock.Text = labelContent;
            labelTextBlock.ToolTip = labelContent;
        }
    }
}
