using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Ralsalia.Common.DesktopConfiguration;
using Xunit;

namespace Ralsalia.Desktop.Configurator.Tests
{
    /// <summary>
    /// The configuration editor's load and save, run on a service configuration in a temporary
    /// file (the editor itself opens the one beside the program).
    /// </summary>
    public class ConfigurationEditorTests
    {
        private static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        private static string WriteServiceConfig(Func<ConfigurationKeyType, string> valueOf)
        {
            string path = Path.GetTempFileName();
            var keys = typeof(ConfigurationKeys).GetMembers()
                .Select(m => new { m.Name, Attr = m.GetCustomAttributes(typeof(ConfigurationKeyAttribute), false).Cast<ConfigurationKeyAttribute>().FirstOrDefault() })
                .Where(k => k.Attr != null)
                .Select(k => string.Format("<add key=\"{0}\" value=\"{1}\" />", char.ToLower(k.Name[0]) + k.Name.Substring(1), valueOf(k.Attr.KeyType)));
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" + string.Concat(keys) + "</appSettings></configuration>");
            return path;
        }

        private static string ValidValue(ConfigurationKeyType type)
        {
            switch (type)
            {
                case ConfigurationKeyType.Boolean: return "True";
                case ConfigurationKeyType.Integer: return "7";
                case ConfigurationKeyType.Long: return "8";
                case ConfigurationKeyType.Double: return "0.5";
                default: return "text";
            }
        }

        private static object LoadBag(CustomConfiguration editor, string configPath)
        {
            var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = configPath }, ConfigurationUserLevel.None);
            typeof(CustomConfiguration).GetField("config", Private).SetValue(editor, config);
            typeof(CustomConfiguration).GetMethod("CreatePropertyBag", Private).Invoke(editor, null);
            return typeof(CustomConfiguration).GetField("bag", Private).GetValue(editor);
        }

        [Fact]
        public void TheServiceConfigurationShippedBesideTheServiceLoadsWithEveryKey()
        {
            var editor = (CustomConfiguration)FormatterServices.GetUninitializedObject(typeof(CustomConfiguration));
            var bag = LoadBag(editor, "Ralsalia.Desktop.Service.exe.config");
            var properties = TypeDescriptor.GetConverter(bag).GetProperties(bag);
            Assert.Equal(typeof(ConfigurationKeys).GetMembers().Count(m => m.IsDefined(typeof(ConfigurationKeyAttribute), false)), properties.Count);
            Assert.Equal(7, properties[nameof(ConfigurationKeys.MaxDaysWithoutBackup)].GetValue(bag));
        }

        [Fact]
        public void EveryKeyIsShownTypedAndSavedBack()
        {
            string configPath = WriteServiceConfig(ValidValue);
            // The window is not built (that needs a display): load and save use only the config and the bag.
            var editor = (CustomConfiguration)FormatterServices.GetUninitializedObject(typeof(CustomConfiguration));
            {
                var bag = LoadBag(editor, configPath);
                // The property grid takes the rows from the bag's type converter.
                var properties = TypeDescriptor.GetConverter(bag).GetProperties(bag);
                Assert.Equal(typeof(ConfigurationKeys).GetMembers().Count(m => m.IsDefined(typeof(ConfigurationKeyAttribute), false)), properties.Count);
                var flag = properties.Cast<PropertyDescriptor>().First(p => p.PropertyType == typeof(bool));
                Assert.Equal(true, flag.GetValue(bag));
                Assert.Equal(7, properties.Cast<PropertyDescriptor>().First(p => p.PropertyType == typeof(int)).GetValue(bag));

                flag.SetValue(bag, false);
                typeof(CustomConfiguration).GetMethod("CopyValuesToConfig", Private).Invoke(editor, null);
                ((Configuration)typeof(CustomConfiguration).GetField("config", Private).GetValue(editor)).Save();

                var reloaded = LoadBag(editor, configPath);
                Assert.Equal(false, TypeDescriptor.GetConverter(reloaded).GetProperties(reloaded)[flag.Name].GetValue(reloaded));
            }
        }
    }
}
