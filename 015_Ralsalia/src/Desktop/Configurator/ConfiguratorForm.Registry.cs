using System;
using System.Windows.Forms;
using Ralsalia.Desktop.Configurator.Properties;

namespace Ralsalia.Desktop.Configurator
{
    public partial class ConfiguratorForm
    {
        partial void AddRegistryTools(string[] hivePaths)
        {
            AddButton(Resources.OPEN_REGISTRY_EXPLORER_CAPTION, (s, e) => OpenRegistryExplorer(null));
            foreach (var hivePath in hivePaths)
            {
                Shown += (s, e) => OpenRegistryExplorer(hivePath);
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
                if (!(T.Self is Real))
                {
                    new Real();
                }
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
