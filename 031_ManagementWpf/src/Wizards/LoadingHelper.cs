/*
 * Provides helpers that the wizards share for their loading animations. One fills a WinForms
 * PictureBox from an embedded resource; the other switches a BIValidationControl into its
 * validating look.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;

namespace Management.Wpf.Wizards
{
    public static class LoadingHelper
    {
        public static void LoadGifsFromResource(PictureBox pictureBox)
        {
            Assembly _assembly = Assembly.GetExecutingAssembly();
            string[] names = _assembly.GetManifestResourceNames();

            string resourceString = "";

            foreach (string name in names)
            {
                // The loop has no break, so when several resource names contain the text, the last
                // one listed wins.
                if (name.Contains("loadingNormal"))
                    resourceString = name;
            }

            Stream stream = _assembly.GetManifestResourceStream(resourceString);
            // The image is assigned only when a stream was found; otherwise the picture box keeps
            // its current image.
            if (stream != null)
                pictureBox.Image = System.Drawing.Image.FromStream(stream);
        }

        public static void SetGifsVisibility(BIValidationControl control)
        {
            control.LoadingFilteredPictureHost2.Visibility = Visibility.Visible;
            control.Validating_Label.Visibility = Visibility.Visible;
            control.successfulCVDs.Visibility = Visibility.Hidden;
            control.successfulCVDsIcon.Visibility = Visibility.Hidden;

            control.ForceApproveButton.Visibility = Visibility.Hidden;
            control.UnforceApproveButton.Visibility = Visibility.Hidden;

            control.ListViewEnable = false;
        }
    }
}
