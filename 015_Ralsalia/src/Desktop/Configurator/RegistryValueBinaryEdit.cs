using System;
using System.Windows.Forms;
using Ralsalia.Desktop.Configurator.Properties;

namespace Ralsalia.Desktop.Configurator
{
    /// <summary>
    /// Shows a REG_BINARY value as hexadecimal bytes; binary data is not edited, so OK only closes.
    /// </summary>
    public class RegistryValueBinaryEdit : RegistryValueEdit
    {
        public RegistryValueBinaryEdit(RegistryTree registryTree, string keyPath, string valueName, Form explorer)
            : base(Resources.EDIT_BINARY_DATA_CAPTION, registryTree, keyPath, valueName, explorer, true)
        {
            dataBox.ReadOnly = true;
            dataBox.Text = Resources.EDIT_BINARY_NOT_IMPLEMENTED_NOTICE + Environment.NewLine +
                           BitConverter.ToString(registryTree.GetBinaryValue(keyPath, valueName)).Replace("-", " ");
        }

        protected override void Save()
        {
        }
    }
}
