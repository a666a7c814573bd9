using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Ralsalia.Desktop.Notification
{
  partial class SingleFileRestoreGui
  {
    private IContainer components;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SingleFileRestoreGui));
      this.archiveCombo = new System.Windows.Forms.ComboBox();
      this.archiveLabel = new System.Windows.Forms.Label();
      this.cancelButton = new System.Windows.Forms.Button();
      this.restoreButton = new System.Windows.Forms.Button();
      this.fileSizeLabel = new System.Windows.Forms.Label();
      this.fileModifyLabel = new System.Windows.Forms.Label();
      this.fileSizeValueLabel = new System.Windows.Forms.Label();
      this.fileModifyValueLabel = new System.Windows.Forms.Label();
      this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
      this.pathLabel = new System.Windows.Forms.Label();
      this.toolTip = new System.Windows.Forms.ToolTip(this.components);
      this.progressBar = new System.Windows.Forms.ProgressBar();
      this.statusLabel = new System.Windows.Forms.Label();
      this.statusValueLabel = new System.Windows.Forms.Label();
      this.pathValueLabel = new System.Windows.Forms.TextBox();
      this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
      this.flowLayoutPanel1.SuspendLayout();
      this.SuspendLayout();
      // 
      // archiveCombo
      // 
      this.archiveCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      resources.ApplyResources(this.archiveCombo, "archiveCombo");
      this.archiveCombo.FormattingEnabled = true;
      this.archiveCombo.Name = "archiveCombo";
      this.archiveCombo.SelectedIndexChanged += new System.EventHandler(this.ArchiveComboBox_SelectedIndexChanged);
      // 
      // archiveLabel
      // 
      resources.ApplyResources(this.archiveLabel, "archiveLabel");
      this.archiveLabel.Name = "archiveLabel";
      // 
      // cancelButton
      // 
      resources.ApplyResources(this.cancelButton, "cancelButton");
      this.cancelButton.Name = "cancelButton";
      this.cancelButton.UseVisualStyleBackColor = true;
      this.cancelButton.Click += new System.EventHandler(this.CancelButton_Click);
      // 
      // restoreButton
      // 
      resources.ApplyResources(this.restoreButton, "restoreButton");
      this.restoreButton.Name = "restoreButton";
      this.restoreButton.UseVisualStyleBackColor = true;
      this.restoreButton.Click += new System.EventHandler(this.RestoreButton_Click);
      // 
      // fileSizeLabel
      // 
      resources.ApplyResources(this.fileSizeLabel, "fileSizeLabel");
      this.fileSizeLabel.Name = "fileSizeLabel";
      // 
      // fileModifyLabel
      // 
      resources.ApplyResources(this.fileModifyLabel, "fileModifyLabel");
      this.fileModifyLabel.Name = "fileModifyLabel";
      // 
      // fileSizeValueLabel
      // 
      this.fileSizeValueLabel.AutoEllipsis = true;
      resources.ApplyResources(this.fileSizeValueLabel, "fileSizeValueLabel");
      this.fileSizeValueLabel.Name = "fileSizeValueLabel";
      // 
      // fileModifyValueLabel
      // 
      resources.ApplyResources(this.fileModifyValueLabel, "fileModifyValueLabel");
      this.fileModifyValueLabel.Name = "fileModifyValueLabel";
      // 
      // pathLabel
      // 
      resources.ApplyResources(this.pathLabel, "pathLabel");
      this.pathLabel.Name = "pathLabel";
      // 
      // progressBar
      // 
      resources.ApplyResources(this.progressBar, "progressBar");
      this.progressBar.Name = "progressBar";
      // 
      // statusLabel
      // 
      resources.ApplyResources(this.statusLabel, "statusLabel");
      this.statusLabel.Name = "statusLabel";
      // 
      // statusValueLabel
      // 
      this.statusValueLabel.AutoEllipsis = true;
      resources.ApplyResources(this.statusValueLabel, "statusValueLabel");
      this.statusValueLabel.Name = "statusValueLabel";
      // 
      // pathValueLabel
      // 
      this.pathValueLabel.BackColor = System.Drawing.SystemColors.Control;
      this.pathValueLabel.BorderStyle = System.Windows.Forms.BorderStyle.None;
      resources.ApplyResources(this.pathValueLabel, "pathValueLabel");
      this.pathValueLabel.Name = "pathValueLabel";
      this.pathValueLabel.ReadOnly = true;
      // 
      // flowLayoutPanel1
      // 
      this.flowLayoutPanel1.Controls.Add(this.cancelButton);
      this.flowLayoutPanel1.Controls.Add(this.restoreButton);
      resources.ApplyResources(this.flowLayoutPanel1, "flowLayoutPanel1");
      this.flowLayoutPanel1.Name = "flowLayoutPanel1";
      // 
      // SingleFileRestoreGui
      // 
      this.AcceptButton = this.restoreButton;
      resources.ApplyResources(this, "$this");
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.flowLayoutPanel1);
      this.Controls.Add(this.pathValueLabel);
      this.Controls.Add(this.statusValueLabel);
      this.Controls.Add(this.statusLabel);
      this.Controls.Add(this.progressBar);
      this.Controls.Add(this.fileModifyValueLabel);
      this.Controls.Add(this.fileSizeValueLabel);
      this.Controls.Add(this.fileModifyLabel);
      this.Controls.Add(this.fileSizeLabel);
      this.Controls.Add(this.pathLabel);
      this.Controls.Add(this.archiveLabel);
      this.Controls.Add(this.archiveCombo);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "SingleFileRestoreGui";
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SingleFileRestoreGui_FormClosing);
      this.Load += new System.EventHandler(this.SingleFileRestoreGui_Load);
      this.flowLayoutPanel1.ResumeLayout(false);
      this.flowLayoutPanel1.PerformLayout();
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion
    private ComboBox archiveCombo;
    private Label archiveLabel;
    private Button cancelButton;
    private Button restoreButton;
    private Label fileSizeLabel;
    private Label fileModifyLabel;
    private Label fileSizeValueLabel;
    private Label fileModifyValueLabel;
    private SaveFileDialog saveFileDialog;
    private Label pathLabel;
    private ToolTip toolTip;
    private ProgressBar progressBar;
    private Label statusLabel;
    private Label statusValueLabel;
    private TextBox pathValueLabel;
    private FlowLayoutPanel flowLayoutPanel1;
  }
}
