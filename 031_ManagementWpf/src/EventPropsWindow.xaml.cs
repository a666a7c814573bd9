/*
 * Shows an event's properties and a description text in eventPropsControl. The template's button
 * panel is collapsed, so the window only displays and commits nothing.
 */
using System;
using System.Windows;
using Management.ClientCommon.Windows;
using Ralsalia.Management.Common;
using System.Windows.Threading;

namespace Management.Wpf
{
    public partial class EventPropsWindow : Window, IManagementWindow
    {
        public EventPropsWindow(EventInfo evnt, String description)
        {
            InitializeComponent();
            eventPropsControl.Event = evnt;
            eventPropsControl.Exception = description;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The title is a fixed English literal rather than a ManagementStrings entry.
            Title = "Event Properties";
            MirageResourceDictionary.CollapseButtonsPanel(GetTemplateChild, true);
        }
    }
}
