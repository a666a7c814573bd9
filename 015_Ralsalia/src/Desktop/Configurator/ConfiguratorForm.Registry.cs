using System;
using System.IO;
using System.Linq;
using Ralsalia.Common.Manifest;
using System.Windows.Forms;
using Ralsalia.Desktop.Configurator.Properties;

namespace Ralsalia.Desktop.Configurator
{
    public partial class ConfiguratorForm
    {
        partial void AddRegistryTools(string[] hivePaths)
        {
            AddButton(Resources.OPEN_REGISTRY_EXPLORER_CAPTION, (s, e) => OpenRegistryExplorer(null));
            AddButton(Resources.REGISTRY_CAPTION, (s, e) => ChooseHivesToCompare());
            foreach (var hivePath in hivePaths)
            {
                Shown += (s, e) => OpenRegistryExplorer(hivePath);
            }
        }

        private static void EnsureRealWorld()
        {
            if (!(T.Self is Real))
            {
                new Real();
            }
        }

        /// <summary>
        /// Compares two hive files (the older chosen first) and shows their differences in the
        /// manifest explorer; keys that could not be compared and renamed names are listed after.
        /// </summary>
        private void ChooseHivesToCompare()
        {
            using (var dialog = new OpenFileDialog { Multiselect = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK || dialog.FileNames.Length != 2)
                {
                    return;
                }
                try
                {
                    EnsureRealWorld();
                    var calculator = new RegistryDeltaCalculator(progress => logger.DebugFormat("Registry delta: {0:P0}", progress));
                    calculator.Calculate(dialog.FileNames[0], dialog.FileNames[1]);
                    string manifestPath = Path.GetTempFileName() + Resources.MANIFEST_FILE_EXTENSION;
                    ManifestUtils.WriteManifest(calculator.Manifest, manifestPath);
                    OpenManifests(new[] { manifestPath });
                    if (calculator.Errors.Count + calculator.SanitizedPaths.Count > 0)
                    {
                        MessageBox.Show(string.Join(Environment.NewLine, calculator.Errors.Concat(calculator.SanitizedPaths)), Resources.REGISTRY_CAPTION);
                    }
                }
                catch (Exception ex)
                {
                    logger.WarnFormat("Failed to compare hives: {0}", ex);
                    MessageBox.Show(ex.Message, Resources.ERROR_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Opens a registry explorer, with the hive file loaded when one is given. The Win32 world
        /// (Real) is set up by the first explorer.
        /// </summary>
        private void OpenRegistryExplorer(string hivePath)
        {
            try
            {
                EnsureRealWorld();
                var explorer = new RegistryExplorer();
                explorer.Show();
                if (hivePath != null)
                {
                    explorer.LoadHiveFromFile(hivePath);
                }
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to open the registry explorer: {0}", ex);
                MessageBox.Show(string.Format(Resources.LOAD_REGISTRY_EXPLORER_ERROR_FORMAT, ex.Message), Resources.ERROR_TITLE,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
