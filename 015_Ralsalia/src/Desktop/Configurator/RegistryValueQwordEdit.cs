using System;
using System.Windows.Forms;
using Ralsalia.Desktop.Configurator.Properties;

namespace Ralsalia.Desktop.Configurator
{
    /// <summary>
    /// Edits a REG_QWORD value, in decimal or in hexadecimal with HEX_NUMBER_PREFIX.
    /// </summary>
    public class RegistryValueQwordEdit : RegistryValueEdit
    {
        private readonly TreeNode node;
        private readonly Action<TreeNode, string> setNodeValueText;

        public RegistryValueQwordEdit(RegistryTree registryTree, string keyPath, string valueName, TreeNode node,
                                      Action<TreeNode, string> setNodeValueText, Form explorer)
            : base(Resources.EDIT_QWORD_DATA_CAPTION, registryTree, keyPath, valueName, explorer, false)
        {
            this.node = node;
            this.setNodeValueText = setNodeValueText;
            dataBox.Text = registryTree.GetQwordValue(keyPath, valueName).ToString();
        }

        protected override void Save()
        {
            registryTree.SetQwordValue(keyPath, valueName, ParseNumber(dataBox.Text));
            setNodeValueText(node, valueName);
        }
    }
}
