namespace Ralsalia.Desktop.Notification
{
    partial class StatusForm
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage dataProtectionTabPage;
        private System.Windows.Forms.TabPage generalTabPage;
        private System.Windows.Forms.Panel mainPanel;
        private System.Windows.Forms.ListView listView;
        private System.Windows.Forms.ColumnHeader KeyColumn;
        private System.Windows.Forms.ColumnHeader ValueColumn;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Panel aboutPanel;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.GroupBox snoozeGroupBox;
        private System.Windows.Forms.Label snoozeDescriptionLabel;
        public System.Windows.Forms.Button mediumSnoozeButton;
        private System.Windows.Forms.GroupBox viewArchiveFilesGroupBox;
        private System.Windows.Forms.Label viewArchiveFilesDescriptionLabel;
        public System.Windows.Forms.Button viewArchiveFilesButton;
        private System.Windows.Forms.GroupBox backupGroupBox;
        public System.Windows.Forms.Label backupStatusLabel;
        private System.Windows.Forms.Label backupNowDescriptionLabel;
        public System.Windows.Forms.Button backupNowButton;
        private System.Windows.Forms.PictureBox snoozePictureBox;
        private System.Windows.Forms.PictureBox viewArchiveFilesPictureBox;
        private System.Windows.Forms.PictureBox backupPictureBox;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel;
        private System.Windows.Forms.PictureBox logoPictureBox;
        private System.Windows.Forms.Label copyrightLabel;
        private System.Windows.Forms.LinkLabel linkLabel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StatusForm));
            this.tabControl = new System.Windows.Forms.TabControl();
            this.dataProtectionTabPage = new System.Windows.Forms.TabPage();
            this.snoozeGroupBox = new System.Windows.Forms.GroupBox();
            this.snoozePictureBox = new System.Windows.Forms.PictureBox();
            this.snoozeDescriptionLabel = new System.Windows.Forms.Label();
            this.mediumSnoozeButton = new System.Windows.Forms.Button();
            this.viewArchiveFilesGroupBox = new System.Windows.Forms.GroupBox();
            this.viewArchiveFilesPictureBox = new System.Windows.Forms.PictureBox();
            this.viewArchiveFilesDescriptionLabel = new System.Windows.Forms.Label();
            this.viewArchiveFilesButton = new System.Windows.Forms.Button();
            this.backupGroupBox = new System.Windows.Forms.GroupBox();
            this.backupPictureBox = new System.Windows.Forms.PictureBox();
            this.backupStatusLabel = new System.Windows.Forms.Label();
            this.backupNowDescriptionLabel = new System.Windows.Forms.Label();
            this.backupNowButton = new System.Windows.Forms.Button();
            this.generalTabPage = new System.Windows.Forms.TabPage();
            this.mainPanel = new System.Windows.Forms.Panel();
            this.listView = new System.Windows.Forms.ListView();
            this.KeyColumn = new System.Windows.Forms.ColumnHeader();
            this.ValueColumn = new System.Windows.Forms.ColumnHeader();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.aboutPanel = new System.Windows.Forms.Panel();
            this.flowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.logoPictureBox = new System.Windows.Forms.PictureBox();
            this.copyrightLabel = new System.Windows.Forms.Label();
            this.linkLabel = new System.Windows.Forms.LinkLabel();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.tabControl.SuspendLayout();
            this.dataProtectionTabPage.SuspendLayout();
            this.snoozeGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.snoozePictureBox)).BeginInit();
            this.viewArchiveFilesGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.viewArchiveFilesPictureBox)).BeginInit();
            this.backupGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.backupPictureBox)).BeginInit();
            this.generalTabPage.SuspendLayout();
            this.mainPanel.SuspendLayout();
            this.aboutPanel.SuspendLayout();
            this.flowLayoutPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.logoPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.dataProtectionTabPage);
            this.tabControl.Controls.Add(this.generalTabPage);
            resources.ApplyResources(this.tabControl, "tabControl");
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            // 
            // dataProtectionTabPage
            // 
            this.dataProtectionTabPage.Controls.Add(this.snoozeGroupBox);
            this.dataProtectionTabPage.Controls.Add(this.viewArchiveFilesGroupBox);
            this.dataProtectionTabPage.Controls.Add(this.backupGroupBox);
            resources.ApplyResources(this.dataProtectionTabPage, "dataProtectionTabPage");
            this.dataProtectionTabPage.Name = "dataProtectionTabPage";
            this.dataProtectionTabPage.UseVisualStyleBackColor = true;
            // 
            // snoozeGroupBox
            // 
            this.snoozeGroupBox.Controls.Add(this.snoozePictureBox);
            this.snoozeGroupBox.Controls.Add(this.snoozeDescriptionLabel);
            this.snoozeGroupBox.Controls.Add(this.mediumSnoozeButton);
            resources.ApplyResources(this.snoozeGroupBox, "snoozeGroupBox");
            this.snoozeGroupBox.Name = "snoozeGroupBox";
            this.snoozeGroupBox.TabStop = false;
            // 
            // snoozePictureBox
            // 
            resources.ApplyResources(this.snoozePictureBox, "snoozePictureBox");
            this.snoozePictureBox.Name = "snoozePictureBox";
            this.snoozePictureBox.TabStop = false;
            // 
            // snoozeDescriptionLabel
            // 
            resources.ApplyResources(this.snoozeDescriptionLabel, "snoozeDescriptionLabel");
            this.snoozeDescriptionLabel.Name = "snoozeDescriptionLabel";
            // 
            // mediumSnoozeButton
            // 
            resources.ApplyResources(this.mediumSnoozeButton, "mediumSnoozeButton");
            this.mediumSnoozeButton.Name = "mediumSnoozeButton";
            this.mediumSnoozeButton.UseVisualStyleBackColor = true;
            this.mediumSnoozeButton.Click += new System.EventHandler(this.mediumSnoozeButton_Click);
            // 
            // viewArchiveFilesGroupBox
            // 
            this.viewArchiveFilesGroupBox.Controls.Add(this.viewArchiveFilesPictureBox);
            this.viewArchiveFilesGroupBox.Controls.Add(this.viewArchiveFilesDescriptionLabel);
            this.viewArchiveFilesGroupBox.Controls.Add(this.viewArchiveFilesButton);
            resources.ApplyResources(this.viewArchiveFilesGroupBox, "viewArchiveFilesGroupBox");
            this.viewArchiveFilesGroupBox.Name = "viewArchiveFilesGroupBox";
            this.viewArchiveFilesGroupBox.TabStop = false;
            // 
            // viewArchiveFilesPictureBox
            // 
            resources.ApplyResources(this.viewArchiveFilesPictureBox, "viewArchiveFilesPictureBox");
            this.viewArchiveFilesPictureBox.Name = "viewArchiveFilesPictureBox";
            this.viewArchiveFilesPictureBox.TabStop = false;
            // 
            // viewArchiveFilesDescriptionLabel
            // 
            resources.ApplyResources(this.viewArchiveFilesDescriptionLabel, "viewArchiveFilesDescriptionLabel");
            this.viewArchiveFilesDescriptionLabel.Name = "viewArchiveFilesDescriptionLabel";
            // 
            // viewArchiveFilesButton
            // 
            resources.ApplyResources(this.viewArchiveFilesButton, "viewArchiveFilesButton");
            this.viewArchiveFilesButton.Name = "viewArchiveFilesButton";
            this.viewArchiveFilesButton.UseVisualStyleBackColor = true;
            this.viewArchiveFilesButton.Click += new System.EventHandler(this.viewArchiveFilesButton_Click);
            // 
            // backupGroupBox
            // 
            this.backupGroupBox.Controls.Add(this.backupPictureBox);
            this.backupGroupBox.Controls.Add(this.backupStatusLabel);
            this.backupGroupBox.Controls.Add(this.backupNowDescriptionLabel);
            this.backupGroupBox.Controls.Add(this.backupNowButton);
            resources.ApplyResources(this.backupGroupBox, "backupGroupBox");
            this.backupGroupBox.Name = "backupGroupBox";
            this.backupGroupBox.TabStop = false;
            // 
            // backupPictureBox
            // 
            resources.ApplyResources(this.backupPictureBox, "backupPictureBox");
            this.backupPictureBox.Name = "backupPictureBox";
            this.backupPictureBox.TabStop = false;
            // 
            // backupStatusLabel
            // 
            resources.ApplyResources(this.backupStatusLabel, "backupStatusLabel");
            this.backupStatusLabel.Name = "backupStatusLabel";
            // 
            // backupNowDescriptionLabel
            // 
            resources.ApplyResources(this.backupNowDescriptionLabel, "backupNowDescriptionLabel");
            this.backupNowDescriptionLabel.Name = "backupNowDescriptionLabel";
            // 
            // backupNowButton
            // 
            resources.ApplyResources(this.backupNowButton, "backupNowButton");
            this.backupNowButton.Name = "backupNowButton";
            this.backupNowButton.UseVisualStyleBackColor = true;
            this.backupNowButton.Click += new System.EventHandler(this.backupNowButton_Click);
            // 
            // generalTabPage
            // 
            this.generalTabPage.Controls.Add(this.mainPanel);
            this.generalTabPage.Controls.Add(this.aboutPanel);
            resources.ApplyResources(this.generalTabPage, "generalTabPage");
            this.generalTabPage.Name = "generalTabPage";
            this.generalTabPage.UseVisualStyleBackColor = true;
            // 
            // mainPanel
            // 
            this.mainPanel.Controls.Add(this.listView);
            this.mainPanel.Controls.Add(this.progressBar);
            resources.ApplyResources(this.mainPanel, "mainPanel");
            this.mainPanel.Name = "mainPanel";
            // 
            // listView
            // 
            this.listView.BackColor = System.Drawing.SystemColors.Window;
            this.listView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.KeyColumn,
            this.ValueColumn});
            this.listView.FullRowSelect = true;
            this.listView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            resources.ApplyResources(this.listView, "listView");
            this.listView.MultiSelect = false;
            this.listView.Name = "listView";
            this.listView.Scrollable = false;
            this.listView.TabStop = false;
            this.listView.UseCompatibleStateImageBehavior = false;
            this.listView.View = System.Windows.Forms.View.Details;
            this.listView.SelectedIndexChanged += new System.EventHandler(this.listView_SelectedIndexChanged);
            // 
            // KeyColumn
            // 
            resources.ApplyResources(this.KeyColumn, "KeyColumn");
            // 
            // ValueColumn
            // 
            resources.ApplyResources(this.ValueColumn, "ValueColumn");
            // 
            // progressBar
            // 
            resources.ApplyResources(this.progressBar, "progressBar");
            this.progressBar.Name = "progressBar";
            // 
            // aboutPanel
            // 
            this.aboutPanel.Controls.Add(this.flowLayoutPanel);
            resources.ApplyResources(this.aboutPanel, "aboutPanel");
            this.aboutPanel.Name = "aboutPanel";
            // 
            // flowLayoutPanel
            // 
            this.flowLayoutPanel.Controls.Add(this.logoPictureBox);
            this.flowLayoutPanel.Controls.Add(this.copyrightLabel);
            this.flowLayoutPanel.Controls.Add(this.linkLabel);
            resources.ApplyResources(this.flowLayoutPanel, "flowLayoutPanel");
            this.flowLayoutPanel.Name = "flowLayoutPanel";
            // 
            // logoPictureBox
            // 
            resources.ApplyResources(this.logoPictureBox, "logoPictureBox");
            this.logoPictureBox.Name = "logoPictureBox";
            this.logoPictureBox.TabStop = false;
            // 
            // copyrightLabel
            // 
            resources.ApplyResources(this.copyrightLabel, "copyrightLabel");
            this.copyrightLabel.Name = "copyrightLabel";
            // 
            // linkLabel
            // 
            this.linkLabel.AutoEllipsis = true;
            resources.ApplyResources(this.linkLabel, "linkLabel");
            this.linkLabel.Name = "linkLabel";
            this.linkLabel.TabStop = true;
            this.linkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnLinkClicked);
            // 
            // StatusForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tabControl);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StatusForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.StatusForm_FormClosing);
            this.Load += new System.EventHandler(this.StatusForm_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.StatusForm_KeyDown);
            this.tabControl.ResumeLayout(false);
            this.dataProtectionTabPage.ResumeLayout(false);
            this.snoozeGroupBox.ResumeLayout(false);
            this.snoozeGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.snoozePictureBox)).EndInit();
            this.viewArchiveFilesGroupBox.ResumeLayout(false);
            this.viewArchiveFilesGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.viewArchiveFilesPictureBox)).EndInit();
            this.backupGroupBox.ResumeLayout(false);
            this.backupGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.backupPictureBox)).EndInit();
            this.generalTabPage.ResumeLayout(false);
            this.mainPanel.ResumeLayout(false);
            this.aboutPanel.ResumeLayout(false);
            this.flowLayoutPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.logoPictureBox)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
