using System;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf.Windows
{
    /// <summary>
    /// Adds a storage volume (no volume given) or edits one: its name, path and description. The
    /// path of an existing volume stays as it is.
    /// </summary>
    public class VolumeWindow : Window, IVolumeWindow
    {
        private readonly VolumeWithCvdCount volume;
        private readonly TextBox name = new TextBox();
        private readonly TextBox path = new TextBox();
        private readonly TextBox description = new TextBox();
        private Button okButton;

        public VolumeWindow(VolumeWithCvdCount volume)
        {
            this.volume = volume;
            FormRows.SetDialogStyle(this);
            Content = FormRows.Create(
                ManagementStrings.Name(), name,
                ManagementStrings.Path(), path,
                ManagementStrings.Description(), description);
            if (volume != null)
            {
                name.Text = volume.Name;
                path.Text = volume.Path;
                path.IsEnabled = false;
                description.Text = volume.Description;
            }
        }

        public event Action<IVolumeWindow> OnCommit;

        public string VolumeName
        {
            get { return name.Text.Trim(); }
        }

        public string Path
        {
            get { return path.Text.Trim(); }
        }

        public string Description
        {
            get { return description.Text; }
        }

        /// <summary>While the commit runs, the fields and OK are disabled.</summary>
        public bool Loading
        {
            set
            {
                IsEnabled = !value;
            }
        }

        public string ErrorMessage
        {
            set { MirageResourceDictionary.SetWarning(GetTemplateChild, value); }
        }

        public int? VolumeId
        {
            get { return volume == null ? (int?)null : volume.Id; }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            string title = volume == null ? ManagementStrings.AddAVolume() : ManagementStrings.EditVolume();
            Title = title;
            MirageResourceDictionary.SetWindowTitle(GetTemplateChild, title);
            okButton = MirageResourceDictionary.GetOkButton(GetTemplateChild);
            okButton.Click += (sender, e) =>
            {
                if (OnCommit != null)
                    OnCommit(this);
            };
        }
    }
}
