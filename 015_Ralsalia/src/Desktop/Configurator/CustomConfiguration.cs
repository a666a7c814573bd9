/*
 * A Windows Forms editor that opens the config file of a desktop service executable found beside
 * the running assembly and shows its appSettings in a property grid. On load, LoadConfig opens the
 * configuration. CreatePropertyBag then reflects over ConfigurationKeys and adds a typed property
 * and its parsed current value to a shared bag for each member carrying ConfigurationKeyAttribute.
 * The save button copies every bag value back as text and saves the file. The inject button
 * appends the selected grid item as a name/value entry to a chosen policy XML file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.DesktopConfiguration;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Configurator
{
    public partial class CustomConfiguration : Form
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(CustomConfiguration));

        private string configPath;
        /// <summary>
        /// The opened service configuration; it is read while the bag is built and written back on
        /// save.
        /// </summary>
        private Configuration config;
        /// <summary>
        /// Holds one property per attributed ConfigurationKeys member, keyed by the member's exact
        /// name; the grid edits it directly.
        /// </summary>
        private BasicPropertyBag bag;

        public CustomConfiguration()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Joins fileName onto the directory of the executing assembly, so the service executable
        /// is looked up next to this program.
        /// </summary>
        private static string GetPathInMirageDir(string fileName)
        {
            string rootDir = PathUtils.DirName(Assembly.GetExecutingAssembly().Location);
            return PathUtils.FullPath(rootDir, fileName);
        }

        private void CustomConfiguration_Load(object sender, EventArgs e)
        {
            // Order matters: CreatePropertyBag reads values from config, so it needs LoadConfig to
            // have run first.
            LoadConfig();
            CreatePropertyBag();

            propertyGrid.SelectedObject = bag;
            propertyGrid.CollapseAllGridItems();
        }

        private void LoadConfig()
        {
            try
            {
                configPath = GetPathInMirageDir(Properties.Resources.DESKTOP_SERVICE_EXE);
                // OpenExeConfiguration is given the executable's path and opens that executable's
                // matching .config file.
                config = ConfigurationManager.OpenExeConfiguration(configPath);
            }
            catch (Exception exception)
            {
                // The error is shown and then rethrown, so loading stops instead of going on with
                // no config.
                MessageBox.Show(exception.Message);
                throw;
            }
        }

        private void CreatePropertyBag()
        {
            bag = new BasicPropertyBag();

            // Use reflection to gather all ConfigurationKeys 
            Type configType = typeof (ConfigurationKeys);
            // GetMembers returns every public member, including inherited methods;
            // AddPropertyToBag skips any member without the attribute.
            MemberInfo[] members = configType.GetMembers();

            foreach (MemberInfo memberInfo in members)
            {
                // Any failing key is shown and rethrown, so building stops at the first key that
                // cannot be read or parsed.
                SafeAddPropertyToBag(memberInfo);
            }
        }

        private void SafeAddPropertyToBag(MemberInfo memberInfo)
        {
            try
            {
                AddPropertyToBag(memberInfo);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                throw;
            }
        }

        private void AddPropertyToBag(MemberInfo memberInfo)
        {
            object[] attributes = memberInfo.GetCustomAttributes(typeof(ConfigurationKeyAttribute), false);
            // With inherit set to false, only attributes declared directly on the member count,
            // and only the first one is used.
            if (attributes.Length == 0)
            {
                return;
            }

            ConfigurationKeyAttribute attribute = (ConfigurationKeyAttribute)attributes[0];

            // add member's name as a prop in the bag
            bag.Properties.Add(new MetaProp(memberInfo.Name,
                            GetKeyType(attribute.KeyType),
                            new Attribute[]
                            {
                                new DisplayNameAttribute(GetHumanReadableName(memberInfo.Name)),
                                new DescriptionAttribute(attribute.Description),
                                new CategoryAttribute(GetHumanReadableCategory(attribute.Category))
                            }));

            string appSettingsName = memberInfo.Name;
            // The appSettings key is the member name with only its first letter lower-cased, e.g.
            // member MaxRetries reads key maxRetries. A key missing from the file makes the
            // indexer return null, so reading Value throws.
            appSettingsName = appSettingsName.ToLower()[0] + appSettingsName.Substring(1);
            bag[memberInfo.Name] = ParseValue(
                                    config.AppSettings.Settings[appSettingsName].Value,
                                    attribute.KeyType);
        }


        /// <summary>
        /// Parse the string value according to type
        /// </summary>
        /// <exception cref="Exception">When type is unknown.</exception>
        /// <exception cref="FormatException">When value is of an unknown Format.</exception>
        private object ParseValue(string strValue, ConfigurationKeyType keyType)
        {
            // The numeric parses use the current culture; malformed text throws FormatException,
            // which stops loading.
            switch (keyType)
            {
                case ConfigurationKeyType.Boolean:
                    return Boolean.Parse(strValue);

                case ConfigurationKeyType.Double:
                    return Double.Parse(strValue);

                case ConfigurationKeyType.Integer:
                    return Int32.Parse(strValue);

                case ConfigurationKeyType.Long:
                    return Int64.Parse(strValue);

                case ConfigurationKeyType.String:
                // Multi-string values are shown and saved as the stored text, with no splitting
                // here.
                case ConfigurationKeyType.MultiString:
                    return strValue;

                default:
                    throw new Exception("Can't parse value: {0}" + strValue);
            }
        }

        private static string GetHumanReadableCategory(ConfigurationKeyCategory category)
        {
            return GetHumanReadableName(category.ToString());
        }

        /// <summary>
        /// Converts configuration key identifiers to human readable keys.
        /// </summary>
        private static string GetHumanReadableName(string keyName)
        {
            // Inserts a space at three zero-width boundaries: before the capital that starts a
            // word after an acronym, before any capital that follows a non-capital, and between a
            // letter and a non-letter. For example, "HTTPServerPort" becomes "HTTP Server Port",
            // and "Retry3" becomes "Retry 3".
            var regex = new Regex(@"
                (?<=[A-Z])(?=[A-Z][a-z]) |
                 (?<=[^A-Z])(?=[A-Z]) |
                 (?<=[A-Za-z])(?=[^A-Za-z])", RegexOptions.IgnorePatternWhitespace);

            return regex.Replace(keyName, " ");
        }


        private static Type GetKeyType(ConfigurationKeyType keyType)
        {
            // The returned type picks the grid's editor for the property; it must agree with
            // ParseValue so that each stored value matches its declared type.
            switch (keyType)
            {
                case ConfigurationKeyType.Boolean:
                    return typeof(bool);

                case ConfigurationKeyType.Double:
                    return typeof(double);

                case ConfigurationKeyType.Integer:
                    return typeof(int);

                case ConfigurationKeyType.Long:
                    return typeof(long);

                case ConfigurationKeyType.String:
                case ConfigurationKeyType.MultiString:
                    return typeof(string);

                default:
                    throw new Exception("Unsupported type: " + keyType);
            }
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            CopyValuesToConfig();
            // Values must be copied into config before Save, or the file is written without the
            // edits.
            config.Save();

            MessageBox.Show("Configuration saved, some changes may only take effect on next service restart.");
        }

        private void CopyValuesToConfig()
        {
            foreach (MetaProp metaProp in bag.Properties)
            {
                // Written back under the lower-case-first key it was read from.
                config.AppSettings.Settings[metaProp.Name.ToLower()[0] + metaProp.Name.Substring(1)].Value = bag[metaProp.Name].ToString();
            }
        }

        private void injectIntoPolicyButton_Click(object sender, EventArgs e)
        {
            // Category rows have no PropertyDescriptor, so nothing is injected when a category is
            // selected.
            if (propertyGrid.SelectedGridItem.PropertyDescriptor == null)
            {
                return;
            }

            // The chosen existing file is deserialized and then overwritten in place with the
            // updated policy.
            var openFileDialog = new SaveFileDialog();
            openFileDialog.Title = "Select an existing policy XML file";
            openFileDialog.Filter = "Mirage policy XML files (*.xml)|*.xml";
            var result = openFileDialog.ShowDialog();

            if (openFileDialog.FileName == null || result != DialogResult.OK)
            {
                return;
            }

            var policy = XmlUtils.XmlDeserializeObject<DesktopPolicy>(openFileDialog.FileName);

            var configList = new List<ConfigurationType>();
            // Copying into a list also covers a policy with no Config array. The new entry is
            // appended even if one with the same name already exists.
            if (policy.Configuration.Config != null)
            {
                configList.AddRange(policy.Configuration.Config);
            }
            string propName = propertyGrid.SelectedGridItem.PropertyDescriptor.Name;
            // The same lower-case-first conversion used on load and save, so the entry name
            // matches the appSettings key.
            propName = propName.ToLower()[0] + propName.Substring(1);
            configList.Add(new ConfigurationType
            {
                Name = propName,
                Value = propertyGrid.SelectedGridItem.Value.ToString(),
            });

            policy.Configuration.Config = configList.ToArray();

            XmlUtils.XmlSerializeObject(policy, openFileDialog.FileName);
        }

        private void propertyGrid_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            // The grid has already written the new value into the bag, so reading it back logs the
            // updated value.
            logger.DebugFormat("User changed property {0} in UI to {1}", e.ChangedItem.PropertyDescriptor.Name, bag[e.ChangedItem.PropertyDescriptor.Name]);
        }
    }
}
