using System;
using System.Windows.Forms;
using Ralsalia.Desktop.Configurator.Properties;

namespace Ralsalia.Desktop.Configurator
{
    /// <summary>
    /// The layout the registry explorer's value editors share: the value's name, its data in a text
    /// box, OK and Cancel. OK writes the data through Save and closes; closing enables the explorer
    /// again, which is disabled while an editor is open.
    /// </summary>
    public abstract class RegistryValueEdit : Form
    {
        protected readonly RegistryTree registryTree;
        protected readonly string keyPath;
        protected readonly string valueName;
        protected readonly TextBox dataBox;

        protected RegistryValueEdit(string caption, RegistryTree registryTree, string keyPath, string valueName, Form explorer, bool multiline)
        {
            this.registryTree = registryTree;
            this.keyPath = keyPath;
            this.valueName = valueName;
            Text = caption;
            Width = 400;
            Height = multiline ? 360 : 190;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
            layout.Controls.Add(new Label { Text = Resources.VALUE_NAME_CAPTION + " " + valueName, AutoSize = true });
            layout.Controls.Add(new Label { Text = Resources.VALUE_DATA_CAPTION, AutoSize = true });
            dataBox = new TextBox { Dock = DockStyle.Fill, Multiline = multiline, ScrollBars = multiline ? ScrollBars.Both : ScrollBars.None };
            layout.Controls.Add(dataBox);
            if (multiline)
            {
                layout.RowStyles.Add(new RowStyle());
                layout.RowStyles.Add(new RowStyle());
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            }
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
            var cancel = new Button { Text = Resources.CANCEL_CAPTION, DialogResult = DialogResult.Cancel };
            var ok = new Button { Text = Resources.OK_CAPTION };
            ok.Click += (s, e) => OnOk();
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            layout.Controls.Add(buttons);
            Controls.Add(layout);
            CancelButton = cancel;
            FormClosed += (s, e) => explorer.Enabled = true;
        }

        protected abstract void Save();

        /// <summary>
        /// Data that cannot be read as the value's type is reported and the editor stays open.
        /// </summary>
        private void OnOk()
        {
            try
            {
                Save();
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Resources.ERROR_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads a number written in decimal, or in hexadecimal after HEX_NUMBER_PREFIX: "0x1F" is
        /// 31.
        /// </summary>
        protected static ulong ParseNumber(string text)
        {
            text = text.Trim();
            if (text.StartsWith(Resources.HEX_NUMBER_PREFIX, StringComparison.OrdinalIgnoreCase))
            {
                return Convert.ToUInt64(text.Substring(Resources.HEX_NUMBER_PREFIX.Length), 16);
            }
            return UInt64.Parse(text);
        }
    }
}
