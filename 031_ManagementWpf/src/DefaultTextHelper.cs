/*
 * Gives a text control gray placeholder text that is shown while the control is empty.
 * OnInitialized shows the placeholder and hooks key, mouse and focus events. Key-down or
 * mouse-down clears the placeholder and turns the text black. Key-up or losing focus restores the
 * placeholder if the control is empty. Text hides the placeholder from callers by reporting it as
 * an empty string.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ralsalia.Common;

namespace Management.Wpf {
    public class DefaultTextHelper {
        private readonly IDefaultTextControl defaultTextControl;

        public DefaultTextHelper(IDefaultTextControl defaultTextControl) {
            this.defaultTextControl = defaultTextControl;
        }

        public void OnInitialized(EventArgs e) {
            SetDefaultText(defaultTextControl);
            // The static handlers cast the event sender to IDefaultTextControl, so the exposed
            // Control must be that same object.
            defaultTextControl.Control.PreviewKeyDown += ControlPreviewKeyDown;
            defaultTextControl.Control.PreviewKeyUp += ControlPreviewKeyUp;
            defaultTextControl.Control.PreviewMouseDown += ControlPreviewMouse;
            defaultTextControl.Control.LostFocus += ControlLostFocus;
        }

        public string Text {
            get {
                // A typed value identical to the default text is also reported as empty.
                if (!StringUtils.Equals(defaultTextControl.GetText(), defaultTextControl.GetDefaultText())) {
                    return defaultTextControl.GetText();
                }
                return string.Empty;
            }
            set {
                defaultTextControl.SetText(value);
                // Black is set before the empty check, so an empty value ends up gray again
                // through SetDefaultText.
                defaultTextControl.Control.Foreground = new SolidColorBrush(Colors.Black);

                if (string.IsNullOrEmpty(value)) {
                    SetDefaultText(defaultTextControl);
                }
            }
        }

        private static void SetDefaultText(IDefaultTextControl control) {
            string text = control.GetDefaultText();
            // With no default text, the control's text and color are left unchanged.
            if (!string.IsNullOrEmpty(text)) {
                control.SetText(text);
                control.Control.Foreground = new SolidColorBrush(Colors.Gray);
            }
        }

        private static void ControlPreviewKeyDown(object sender, KeyEventArgs e) {
            StartEditing(sender);
        }

        private static void ControlPreviewKeyUp(object sender, KeyEventArgs e) {
            EndEditing(sender);
        }

        private static void ControlPreviewMouse(object sender, MouseButtonEventArgs e) {
            StartEditing(sender);
        }

        private static void ControlGotFocus(object sender, RoutedEventArgs e) {
            StartEditing(sender);
        }

        private static void ControlLostFocus(object sender, RoutedEventArgs e) {
            EndEditing(sender);
        }

        private static void StartEditing(object sender) {
            IDefaultTextControl control = ((IDefaultTextControl)sender);
            string text = control.GetText();
            // The text is cleared only when it is the placeholder, so anything the user has
            // already typed is kept.
            if (StringUtils.Equals(text, control.GetDefaultText())) {
                control.SetText(string.Empty);
                control.Control.Foreground = new SolidColorBrush(Colors.Black);
            }
        }

        private static void EndEditing(object sender) {
            IDefaultTextControl control = ((IDefaultTextControl)sender);
            string text = control.GetText();
            // This runs after every key release, so deleting the last character brings the
            // placeholder back at once.
            if (string.IsNullOrEmpty(text)) {
                SetDefaultText(control);
            }
        }

    }
}
