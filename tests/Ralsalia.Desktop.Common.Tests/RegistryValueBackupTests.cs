using System.Collections.Generic;
using Ralsalia.Desktop.Tee;
using Xunit;

namespace Ralsalia.Desktop.Common.Tests
{
    public class RegistryValueBackupTests
    {
        private class Key : IRegistryKeyValueEditor
        {
            public readonly Dictionary<string, NativeRegistryValue> Values = new Dictionary<string, NativeRegistryValue>();

            public NativeRegistryValue GetValue(string valueName)
            {
                NativeRegistryValue value;
                if (!Values.TryGetValue(valueName, out value))
                {
                    return null;
                }
                return new NativeRegistryValue {name = value.name, type = value.type, data = value.data, dataSize = value.dataSize};
            }

            public void SetValue(NativeRegistryValue value)
            {
                Values[value.name] = value;
            }

            public void DeleteValue(string valueName)
            {
                Values.Remove(valueName);
            }

            public string Text(string valueName)
            {
                return NativeRegistryValue.AsString(GetValue(valueName));
            }
        }

        [Fact]
        public void RestoreBringsBackTheValueSavedByBackup()
        {
            var key = new Key();
            key.SetValue(NativeRegistryValue.FromString("Shell", "explorer.exe"));
            RegistryValueBackup.Backup(key, "Shell");
            key.SetValue(NativeRegistryValue.FromString("Shell", "mirage.exe"));

            RegistryValueBackup.Restore(key, "Shell");

            Assert.Equal("explorer.exe", key.Text("Shell"));
            Assert.Equal(new[] {"Shell"}, key.Values.Keys);
        }

        [Fact]
        public void RestoreDeletesAValueThatDidNotExistAtBackup()
        {
            var key = new Key();
            RegistryValueBackup.Backup(key, "Shell");
            key.SetValue(NativeRegistryValue.FromString("Shell", "mirage.exe"));

            RegistryValueBackup.Restore(key, "Shell");

            Assert.Empty(key.Values);
        }

        [Fact]
        public void RestoreWithoutBackupLeavesTheValue()
        {
            var key = new Key();
            key.SetValue(NativeRegistryValue.FromString("Shell", "mirage.exe"));

            RegistryValueBackup.Restore(key, "Shell");

            Assert.Equal("mirage.exe", key.Text("Shell"));
        }

        [Fact]
        public void OnlyAStringBackupCanMarkAMissingValue()
        {
            var key = new Key();
            key.SetValue(NativeRegistryValue.FromBinary("Shell", System.Text.Encoding.Unicode.GetBytes("MirageBackupValueDidNotExist\0")));
            RegistryValueBackup.Backup(key, "Shell");
            key.SetValue(NativeRegistryValue.FromDword("Shell", 1));

            RegistryValueBackup.Restore(key, "Shell");

            Assert.Equal((uint) 3, key.GetValue("Shell").type);
        }
    }
}
