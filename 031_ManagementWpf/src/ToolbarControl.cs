using System;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon;

namespace Management.Wpf
{
    /// <summary>
    /// Fills a view's toolbar panel with the buttons its presenter asks for; each button shows its
    /// name and calls its action when clicked.
    /// </summary>
    public class ToolbarControl
    {
        private readonly Panel toolbar;
        private readonly Style buttonStyle;

        public ToolbarControl(Panel toolbar, Style buttonStyle)
        {
            this.toolbar = toolbar;
            this.buttonStyle = buttonStyle;
        }

        public IButton AddToolbarButton(string name, ToolbarIcon icon, Action actionEventRaiser)
        {
            return AddToolbarButton(toolbar.Children.Count, name, icon, actionEventRaiser);
        }

        public IButton AddToolbarButton(int index, string name, ToolbarIcon icon, Action actionEventRaiser)
        {
            var button = new ToolbarButton { Content = name, ToolTip = name, Tag = icon };
            if (buttonStyle != null)
                button.Style = buttonStyle;
            button.Click += (s, e) => actionEventRaiser();
            toolbar.Children.Insert(Math.Min(index, toolbar.Children.Count), button);
            return button;
        }

        private class ToolbarButton : Button, IButton
        {
        }
    }
}
