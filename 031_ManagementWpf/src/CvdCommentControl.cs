using System;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Windows;
using Ralsalia.Management.Common;

namespace Management.Wpf
{
    /// <summary>
    /// A CVD's comment: the text, who changed it last and when, and Save / Cancel.
    /// </summary>
    public class CvdCommentControl : UserControl, ICVDCommentControl
    {
        private readonly TextBox commentBox = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private readonly TextBlock updatedBy = new TextBlock();
        private readonly Button saveButton = new Button { Content = "Save", MinWidth = 75, IsEnabled = false };
        private readonly Button cancelButton = new Button { Content = "Cancel", MinWidth = 75, Margin = new Thickness(5, 0, 0, 0), IsEnabled = false };

        public CvdCommentControl()
        {
            commentBox.TextChanged += (s, e) => Raise(TextChanged);
            saveButton.Click += (s, e) => Raise(OnSave);
            cancelButton.Click += (s, e) => Raise(OnCancel);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 5, 0, 0) };
            buttons.Children.Add(saveButton);
            buttons.Children.Add(cancelButton);
            var layout = new DockPanel();
            DockPanel.SetDock(updatedBy, Dock.Top);
            DockPanel.SetDock(buttons, Dock.Bottom);
            layout.Children.Add(updatedBy);
            layout.Children.Add(buttons);
            layout.Children.Add(commentBox);
            Content = layout;
        }

        public event Action OnCancel;
        public event Action OnSave;
        public event Action TextChanged;

        public string Comment
        {
            get { return commentBox.Text; }
            set { commentBox.Text = value; }
        }

        public void SetUpdateBy(ManagementCvdInfo cvdInfo)
        {
            updatedBy.Text = cvdInfo == null || cvdInfo.CommentName == null
                ? string.Empty
                : cvdInfo.CommentName + (cvdInfo.CommentDate.HasValue ? ", " + cvdInfo.CommentDate.Value.ToLocalTime() : string.Empty);
        }

        public void ValidateButtons(bool enabled)
        {
            saveButton.IsEnabled = enabled;
            cancelButton.IsEnabled = enabled;
        }

        public void Close()
        {
            ValidateButtons(false);
        }

        public void Disable()
        {
            IsEnabled = false;
        }

        private static void Raise(Action handler)
        {
            if (handler != null)
                handler();
        }
    }
}
