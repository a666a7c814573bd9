using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Management.ClientCommon.Controls;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf
{
    /// <summary>
    /// The CVD's local users and the web access user each is bound to; the web access user is
    /// edited in its cell, and Enter hands the new name on.
    /// </summary>
    public class CvdUserBindingControl : UserControl, ICvdUserBindingControl
    {
        private readonly ListView list = new ListView();

        public CvdUserBindingControl()
        {
            var editor = new FrameworkElementFactory(typeof(TextBox));
            editor.SetBinding(TextBox.TextProperty, new Binding("WebAccessUser") { Mode = BindingMode.OneWay });
            editor.SetValue(FrameworkElement.MinWidthProperty, 180.0);
            editor.AddHandler(KeyDownEvent, new KeyEventHandler(OnEditorKeyDown));
            var view = new GridView();
            view.Columns.Add(new GridViewColumn { Header = "Local user", DisplayMemberBinding = new Binding("LocalUser"), Width = 200 });
            view.Columns.Add(new GridViewColumn { Header = "Web access user", CellTemplate = new DataTemplate { VisualTree = editor }, Width = 200 });
            list.View = view;
            Content = list;
        }

        public event Action<CvdUserBinding, string> EditWebAccessUser;

        public void SetCvdUsersBinding(IList<CvdUserBinding> data)
        {
            list.ItemsSource = data;
        }

        private void OnEditorKeyDown(object sender, KeyEventArgs e)
        {
            var editor = (TextBox)sender;
            var binding = editor.DataContext as CvdUserBinding;
            if (e.Key != Key.Enter || binding == null || editor.Text == binding.WebAccessUser)
                return;
            if (EditWebAccessUser != null)
                EditWebAccessUser(binding, editor.Text);
        }
    }
}
