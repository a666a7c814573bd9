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

        private static object LoadBag(CustomConfiguration editor, string configPath)
        {
            var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = configPath }, ConfigurationUserLevel.None);
            typeof(CustomConfiguration).GetField("config", Private).SetValue(editor, config);
            typeof(CustomConfiguration).GetMethod("CreatePropertyBag", Private).Invoke(editor, null);
            return typeof(CustomConfiguration).GetField("bag", Private).GetValue(editor);
        }

        [Fact]
        public void EveryKeyOfTheServiceConfigurationShippedBesideTheServiceIsShownTypedAndSavedBack()
        {
            string configPath = Path.GetTempFileName();
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ralsalia.Desktop.Service.exe.config"), configPath, true);
            // The window is not built (that needs a display): load and save use only the config and the bag.
            var editor = (CustomConfiguration)FormatterServices.GetUninitializedObject(typeof(CustomConfiguration));
            var bag = LoadBag(editor, configPath);
            // The property grid takes the rows from the bag's type converter.
            var properties = TypeDescriptor.GetConverter(bag).GetProperties(bag);
            Assert.Equal(typeof(ConfigurationKeys).GetMembers().Count(m => m.IsDefined(typeof(ConfigurationKeyAttribute), false)), properties.Count);
            Assert.Equal(7, properties[nameof(ConfigurationKeys.MaxDaysWithoutBackup)].GetValue(bag));
            var flag = properties.Cast<PropertyDescriptor>().First(p => p.PropertyType == typeof(bool));
            var shipped = (bool)flag.GetValue(bag);

            flag.SetValue(bag, !shipped);
            typeof(CustomConfiguration).GetMethod("CopyValuesToConfig", Private).Invoke(editor, null);
            ((Configuration)typeof(CustomConfiguration).GetField("config", Private).GetValue(editor)).Save();

            var reloaded = LoadBag(editor, configPath);
            Assert.Equal(!shipped, TypeDescriptor.GetConverter(reloaded).GetProperties(reloaded)[flag.Name].GetValue(reloaded));
            File.Delete(configPath);
        }
    }
}
