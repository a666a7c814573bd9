using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf.Windows
{
    /// <summary>
    /// A branch reflector's settings: its connection limit, its cache size and drive, and the
    /// extra networks it serves, one a line. OK commits only when the presenter validates them.
    /// </summary>
    public class BrConfigWindow : Window, IBrConfigWindow
    {
        private readonly ContainerInfo container;
        private readonly TextBox maxConnections = new TextBox();
        private readonly TextBox cacheSize = new TextBox();
        private readonly ComboBox cacheDrive = new ComboBox();
        private readonly TextBox networks = new TextBox { AcceptsReturn = true, Height = 80, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        public BrConfigWindow(ContainerInfo container, string[] subnetList, List<DriveInformation> drives)
        {
            this.container = container;
            FormRows.SetDialogStyle(this);
            Content = FormRows.Create(
                ManagementStrings.MaxConnections(), maxConnections,
                ManagementStrings.CacheSize(), cacheSize,
                ManagementStrings.CacheDrive(), cacheDrive,
                ManagementStrings.BranchReflectorSubnets(), networks);
            if (drives != null)
            {
                cacheDrive.ItemsSource = drives.Select(drive => drive.Name).ToList();
                cacheDrive.SelectedIndex = drives.Count > 0 ? 0 : -1;
            }
            AdditionalNetworks = subnetList ?? new string[0];
        }

        public event Action<object> OnCommit;

        public event Func<object, bool> OnValidate;

        public string MaxConnections
        {
            get { return maxConnections.Text; }
            set { maxConnections.Text = value; }
        }

        public string CacheSize
        {
            get { return cacheSize.Text; }
            set { cacheSize.Text = value; }
        }

        public string CacheDrive
        {
            get { return (string)cacheDrive.SelectedItem; }
            set { cacheDrive.SelectedItem = value; }
        }

        public string[] AdditionalNetworks
        {
            get { return networks.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).ToArray(); }
            set { networks.Text = string.Join(Environment.NewLine, value); }
        }

        public string ErrorMessage
        {
            set { MirageResourceDictionary.SetWarning(GetTemplateChild, value); }
        }

        public ContainerId ContainerId
        {
            get { return container.ContainerId; }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Title = ManagementStrings.BranchReflector();
            MirageResourceDictionary.SetWindowTitle(GetTemplateChild, Title);
            MirageResourceDictionary.GetOkButton(GetTemplateChild).Click += (sender, e) =>
            {
                if (OnValidate != null && !OnValidate(this))
                    return;
                if (OnCommit != null)
                    OnCommit(this);
            };
        }
    }
}
