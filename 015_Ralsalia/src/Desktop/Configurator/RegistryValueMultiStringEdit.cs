using System;
using System.Windows.Forms;
using Ralsalia.Desktop.Configurator.Properties;

namespace Ralsalia.Desktop.Configurator
{
    /// <summary>
    /// Edits a REG_MULTI_SZ value, one string a line.
    /// </summary>
    public class RegistryValueMultiStringEdit : RegistryValueEdit
    {
        private readonly TreeNode node;
        private readonly Action<TreeNode, string> setNodeValueText;

        public RegistryValueMultiStringEdit(RegistryTree registryTree, string keyPath, string valueName, TreeNode node,
                                            Action<TreeNode, string> setNodeValueText, Form explorer)
            : base(Resources.EDIT_MULTISTRING_CAPTION, registryTree, keyPath, valueName, explorer, true)
        {
            this.node = node;
            this.setNodeValueText = setNodeValueText;
            dataBox.Lines = registryTree.GetMultiStringValue(keyPath, valueName);
        }

        protected override void Save()
        {
            registryTree.SetMultiStringValue(keyPath, valueName, dataBox.Lines);
            setNodeValueText(node, valueName);
        }
    }
}
