using System;
using System.Windows.Forms;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Configurator.Properties;

namespace Ralsalia.Desktop.Configurator
{
    /// <summary>
    /// Edits a REG_SZ or REG_EXPAND_SZ value; the type stays as it was.
    /// </summary>
    public class RegistryValueStringEdit : RegistryValueEdit
    {
        private readonly TreeNode node;
        private readonly Action<TreeNode, string> setNodeValueText;

        public RegistryValueStringEdit(RegistryTree registryTree, string keyPath, string valueName, TreeNode node,
                                       Action<TreeNode, string> setNodeValueText, Form explorer)
            : base(Resources.EDIT_STRING_DATA_CAPTON, registryTree, keyPath, valueName, explorer, false)
        {
            this.node = node;
            this.setNodeValueText = setNodeValueText;
            dataBox.Text = registryTree.GetStringValue(keyPath, valueName).TrimEnd('\0');
        }

        protected override void Save()
        {
            Win32Defs.RegValueType type = registryTree.GetValueType(keyPath, valueName);
            registryTree.SetStringValue(keyPath, valueName, dataBox.Text + '\0', type);
            setNodeValueText(node, valueName);
        }
    }
}
