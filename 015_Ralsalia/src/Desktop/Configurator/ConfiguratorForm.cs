using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Configurator.Properties;

namespace Ralsalia.Desktop.Configurator
{
    /// <summary>
    /// The configurator's main window: one button for each tool of this program (the configuration
    /// editor, the manifest explorer, the registry explorer and the service's logs). Manifest files
    /// named on the command line open in the manifest explorer, other files as registry hives.
    /// </summary>
    public partial class ConfiguratorForm : Form
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ConfiguratorForm));

        private readonly FlowLayoutPanel panel;

        /// <summary>
        /// args are the command line as Environment.GetCommandLineArgs gives it, the program's own
        /// path first.
        /// </summary>
        public ConfiguratorForm(string[] args)
        {
            Text = string.Format(Resources.CONFIGURATION_FORM_TITLE_FORMAT, Resources.PRODUCT_BRAND);
            panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true };
            Controls.Add(panel);
            AddButton(Resources.OPEN_CONFIG_CAPTION, (s, e) => new CustomConfiguration().ShowDialog(this));
            AddButton(Resources.MANIFEST_CAPTION, (s, e) => ChooseManifests());
            AddRegistryTools(args.Skip(1).Where(arg => !arg.EndsWith(Resources.MANIFEST_FILE_EXTENSION, StringComparison.OrdinalIgnoreCase)).ToArray());
            AddButton(Resources.DETAILED_LOG_CAPTION, (s, e) => OpenLog(LogType.DetailedLog));
            AddButton(Resources.MAJOR_LOG_CAPTION, (s, e) => OpenLog(LogType.MajorLog));
            AddButton(Resources.TRAY_CAPTION, (s, e) => OpenLog(LogType.Notification));
            AddButton(Resources.OPEN_LOGS_FOLDER_CAPTION, (s, e) => OpenLogsFolder());

            var manifests = args.Skip(1).Where(arg => arg.EndsWith(Resources.MANIFEST_FILE_EXTENSION, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (manifests.Length > 0)
            {
                Shown += (s, e) => OpenManifests(manifests);
            }
        }

        private void ChooseManifests()
        {
            using (var dialog = new OpenFileDialog { Multiselect = true, Filter = "*" + Resources.MANIFEST_FILE_EXTENSION + "|*" + Resources.MANIFEST_FILE_EXTENSION })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    OpenManifests(dialog.FileNames);
                }
            }
        }

        /// <summary>
        /// Opens one explorer per manifest side by side; a manifest that cannot be read is reported.
        /// </summary>
        private void OpenManifests(string[] manifestPaths)
        {
            try
            {
                new MultiManifestExplorerManager(manifestPaths).Show();
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to open manifests: {0}", ex);
                MessageBox.Show(ex.Message, Resources.ERROR_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The registry explorer's button, in ConfiguratorForm.Registry.cs.
        /// </summary>
        partial void AddRegistryTools(string[] hivePaths);

        private void AddButton(string caption, EventHandler onClick)
        {
            var button = new Button { Text = caption, AutoSize = true };
            button.Click += onClick;
            panel.Controls.Add(button);
        }

        /// <summary>
        /// Opens the log in the text editor; a log that cannot be found or opened is reported.
        /// </summary>
        private void OpenLog(LogType logType)
        {
            try
            {
                Process.Start(Resources.NOTEPAD_EXE, "\"" + Utils.GetLogPathByType(logType) + "\"");
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to open the {0} log: {1}", logType, ex.Message);
                MessageBox.Show(string.Format(Resources.LOAD_LOG_ERROR_FORMAT, ex.Message), Resources.ERROR_TITLE,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OpenLogsFolder()
        {
            try
            {
                Process.Start(Path.GetDirectoryName(Utils.GetLogPathByType(LogType.DetailedLog)));
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Resources.LOAD_LOG_ERROR_FORMAT, ex.Message), Resources.ERROR_TITLE,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
