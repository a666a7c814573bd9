namespace Ralsalia.Desktop.Configurator
{
    partial class RegistryExplorer
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RegistryExplorer));
            this.treeView = new System.Windows.Forms.TreeView();
            this.nodeMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.googleToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.copyPathToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pruneFromTreeToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.eexistingHivesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.hKLMToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.hKLMSystemToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openFromCToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.cWindowsSystem32configSoftwareToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.cWindowsSystem32configSYSTEMToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.cRalsaliaVolumeInformationScratchpadcwindowssystem32configSoftwareToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.cRalsaliaVolumeInformationScratchpadcwindowssystem32configSYSTEMToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.legendToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.keyLegendToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.stringValueLegendToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.numberValueLegendToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.searchText = new System.Windows.Forms.TextBox();
            this.searchButton = new System.Windows.Forms.Button();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.nodeMenu.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // treeView
            // 
            this.treeView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.treeView.ItemHeight = 17;
            this.treeView.Location = new System.Drawing.Point(0, 23);
            this.treeView.Name = "treeView";
            this.treeView.Size = new System.Drawing.Size(774, 495);
            this.treeView.TabIndex = 0;
            this.treeView.AfterCollapse += new System.Windows.Forms.TreeViewEventHandler(this.treeView_AfterCollapse);
            this.treeView.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeView_BeforeExpand);
            this.treeView.KeyUp += new System.Windows.Forms.KeyEventHandler(this.treeView_KeyUp);
            this.treeView.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.treeView_MouseDoubleClick);
            this.treeView.MouseUp += new System.Windows.Forms.MouseEventHandler(this.treeView_MouseUp);
            // 
            // nodeMenu
            // 
            this.nodeMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.googleToolStripMenuItem,
            this.copyPathToolStripMenuItem,
            this.pruneFromTreeToolStripMenuItem1});
            this.nodeMenu.Name = "nodeMenu";
            this.nodeMenu.Size = new System.Drawing.Size(158, 70);
            // 
            // googleToolStripMenuItem
            // 
            this.googleToolStripMenuItem.Name = "googleToolStripMenuItem";
            this.googleToolStripMenuItem.Size = new System.Drawing.Size(157, 22);
            this.googleToolStripMenuItem.Text = global::Ralsalia.Desktop.Configurator.Properties.Resources.GOOGLE_CAPTION;
            this.googleToolStripMenuItem.Click += new System.EventHandler(this.googleToolStripMenuItem_Click);
            // 
            // copyPathToolStripMenuItem
            // 
            this.copyPathToolStripMenuItem.Name = "copyPathToolStripMenuItem";
            this.copyPathToolStripMenuItem.Size = new System.Drawing.Size(157, 22);
            this.copyPathToolStripMenuItem.Text = global::Ralsalia.Desktop.Configurator.Properties.Resources.COPY_PATH_CAPTION;
            this.copyPathToolStripMenuItem.Click += new System.EventHandler(this.copyPathToolStripMenuItem_Click);
            // 
            // pruneFromTreeToolStripMenuItem1
            // 
            this.pruneFromTreeToolStripMenuItem1.Name = "pruneFromTreeToolStripMenuItem1";
            this.pruneFromTreeToolStripMenuItem1.Size = new System.Drawing.Size(157, 22);
            this.pruneFromTreeToolStripMenuItem1.Text = global::Ralsalia.Desktop.Configurator.Properties.Resources.PRUNE_FROM_TREE_CAPTION;
            this.pruneFromTreeToolStripMenuItem1.Click += new System.EventHandler(this.pruneFromTreeMenuItem1_Click);
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.eexistingHivesToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(773, 24);
            this.menuStrip1.TabIndex = 8;
            // 
            // eexistingHivesToolStripMenuItem
            // 
            this.eexistingHivesToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.hKLMToolStripMenuItem,
            this.hKLMSystemToolStripMenuItem,
            this.openToolStripMenuItem,
            this.openFromCToolStripMenuItem});
            this.eexistingHivesToolStripMenuItem.Name = "eexistingHivesToolStripMenuItem";
            this.eexistingHivesToolStripMenuItem.Size = new System.Drawing.Size(91, 20);
            this.eexistingHivesToolStripMenuItem.Text = "Existing Hives";
            // 
            // hKLMToolStripMenuItem
            // 
            this.hKLMToolStripMenuItem.Name = "hKLMToolStripMenuItem";
            this.hKLMToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.hKLMToolStripMenuItem.Text = "HKLM\\Software";
            this.hKLMToolStripMenuItem.Click += new System.EventHandler(this.hKLMToolStripMenuItem_Click);
            // 
            // hKLMSystemToolStripMenuItem
            // 
            this.hKLMSystemToolStripMenuItem.Name = "hKLMSystemToolStripMenuItem";
            this.hKLMSystemToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.hKLMSystemToolStripMenuItem.Text = "HKLM\\System";
            this.hKLMSystemToolStripMenuItem.Click += new System.EventHandler(this.hKLMSystemToolStripMenuItem_Click);
            // 
            // openToolStripMenuItem
            // 
            this.openToolStripMenuItem.Name = "openToolStripMenuItem";
            this.openToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.openToolStripMenuItem.Text = "Open";
            this.openToolStripMenuItem.Click += new System.EventHandler(this.openToolStripMenuItem_Click);
            // 
            // openFromCToolStripMenuItem
            // 
            this.openFromCToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cWindowsSystem32configSoftwareToolStripMenuItem,
            this.cWindowsSystem32configSYSTEMToolStripMenuItem,
            this.toolStripSeparator1,
            this.cRalsaliaVolumeInformationScratchpadcwindowssystem32configSoftwareToolStripMenuItem,
            this.cRalsaliaVolumeInformationScratchpadcwindowssystem32configSYSTEMToolStripMenuItem});
            this.openFromCToolStripMenuItem.Name = "openFromCToolStripMenuItem";
            this.openFromCToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.openFromCToolStripMenuItem.Text = "Open from C:\\ ...";
            // 
            // cWindowsSystem32configSoftwareToolStripMenuItem
            // 
            this.cWindowsSystem32configSoftwareToolStripMenuItem.Name = "cWindowsSystem32configSoftwareToolStripMenuItem";
            this.cWindowsSystem32configSoftwareToolStripMenuItem.Size = new System.Drawing.Size(513, 22);
            this.cWindowsSystem32configSoftwareToolStripMenuItem.Text = "C:\\Windows\\System32\\config\\Software";
            this.cWindowsSystem32configSoftwareToolStripMenuItem.Click += new System.EventHandler(this.cDriveSoftwareHive);
            // 
            // cWindowsSystem32configSYSTEMToolStripMenuItem
            // 
            this.cWindowsSystem32configSYSTEMToolStripMenuItem.Name = "cWindowsSystem32configSYSTEMToolStripMenuItem";
            this.cWindowsSystem32configSYSTEMToolStripMenuItem.Size = new System.Drawing.Size(513, 22);
            this.cWindowsSystem32configSYSTEMToolStripMenuItem.Text = "C:\\Windows\\System32\\config\\SYSTEM";
            this.cWindowsSystem32configSYSTEMToolStripMenuItem.Click += new System.EventHandler(this.cDriveSystemHive);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(510, 6);
            // 
            // cRalsaliaVolumeInformationScratchpadcwindowssystem32configSoftwareToolStripMenuItem
            // 
            this.cRalsaliaVolumeInformationScratchpadcwindowssystem32configSoftwareToolStripMenuItem.Name = "cRalsaliaVolumeInformationScratchpadcwindowssystem32configSoftwareToolStripMenuItem";
            this.cRalsaliaVolumeInformationScratchpadcwindowssystem32configSoftwareToolStripMenuItem.Size = new System.Drawing.Size(513, 22);
            this.cRalsaliaVolumeInformationScratchpadcwindowssystem32configSoftwareToolStripMenuItem.Text = "C:\\Ralsalia Volume Information\\Scratchpad\\c\\windows\\system32\\config\\Software";
            this.cRalsaliaVolumeInformationScratchpadcwindowssystem32configSoftwareToolStripMenuItem.Click += new System.EventHandler(this.cDriveScratchpadSoftwareHive);
            // 
            // cRalsaliaVolumeInformationScratchpadcwindowssystem32configSYSTEMToolStripMenuItem
            // 
            this.cRalsaliaVolumeInformationScratchpadcwindowssystem32configSYSTEMToolStripMenuItem.Name = "cRalsaliaVolumeInformationScratchpadcwindowssystem32configSYSTEMToolStripMenuItem";
            this.cRalsaliaVolumeInformationScratchpadcwindowssystem32configSYSTEMToolStripMenuItem.Size = new System.Drawing.Size(513, 22);
            this.cRalsaliaVolumeInformationScratchpadcwindowssystem32configSYSTEMToolStripMenuItem.Text = "C:\\Ralsalia Volume Information\\Scratchpad\\c\\windows\\system32\\config\\SYSTEM";
            this.cRalsaliaVolumeInformationScratchpadcwindowssystem32configSYSTEMToolStripMenuItem.Click += new System.EventHandler(this.cDriveScratchpadSystemHive);
            // 
            // legendToolStripMenuItem
            // 
            this.legendToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.keyLegendToolStripMenuItem,
            this.stringValueLegendToolStripMenuItem,
            this.numberValueLegendToolStripMenuItem});
            this.legendToolStripMenuItem.Name = "legendToolStripMenuItem";
            this.legendToolStripMenuItem.Size = new System.Drawing.Size(130, 29);
            this.legendToolStripMenuItem.Text = global::Ralsalia.Desktop.Configurator.Properties.Resources.COLOR_LEGEND_CAPTION;
            // 
            // keyLegendToolStripMenuItem
            // 
            this.keyLegendToolStripMenuItem.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.keyLegendToolStripMenuItem.ForeColor = System.Drawing.Color.Black;
            this.keyLegendToolStripMenuItem.Image = global::Ralsalia.Desktop.Configurator.Properties.Resources.registry_key;
            this.keyLegendToolStripMenuItem.Name = "keyLegendToolStripMenuItem";
            this.keyLegendToolStripMenuItem.Size = new System.Drawing.Size(149, 22);
            this.keyLegendToolStripMenuItem.Text = global::Ralsalia.Desktop.Configurator.Properties.Resources.KEY_CAPTION;
            // 
            // stringValueLegendToolStripMenuItem
            // 
            this.stringValueLegendToolStripMenuItem.ForeColor = System.Drawing.Color.Black;
            this.stringValueLegendToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("stringValueLegendToolStripMenuItem.Image")));
            this.stringValueLegendToolStripMenuItem.Name = "stringValueLegendToolStripMenuItem";
            this.stringValueLegendToolStripMenuItem.Size = new System.Drawing.Size(149, 22);
            this.stringValueLegendToolStripMenuItem.Text = global::Ralsalia.Desktop.Configurator.Properties.Resources.STRING_VALUE_CAPTION;
            // 
            // numberValueLegendToolStripMenuItem
            // 
            this.numberValueLegendToolStripMenuItem.ForeColor = System.Drawing.Color.Black;
            this.numberValueLegendToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("numberValueLegendToolStripMenuItem.Image")));
            this.numberValueLegendToolStripMenuItem.Name = "numberValueLegendToolStripMenuItem";
            this.numberValueLegendToolStripMenuItem.Size = new System.Drawing.Size(149, 22);
            this.numberValueLegendToolStripMenuItem.Text = global::Ralsalia.Desktop.Configurator.Properties.Resources.NUMBER_VALUE_CAPTION;
            // 
            // searchText
            // 
            this.searchText.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.searchText.Location = new System.Drawing.Point(651, 40);
            this.searchText.Name = "searchText";
            this.searchText.Size = new System.Drawing.Size(100, 20);
            this.searchText.TabIndex = 9;
            this.searchText.Visible = false;
            this.searchText.KeyUp += new System.Windows.Forms.KeyEventHandler(this.searchText_KeyUp);
            // 
            // searchButton
            // 
            this.searchButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.searchButton.Location = new System.Drawing.Point(594, 40);
            this.searchButton.Name = "searchButton";
            this.searchButton.Size = new System.Drawing.Size(51, 20);
            this.searchButton.TabIndex = 10;
            this.searchButton.Text = global::Ralsalia.Desktop.Configurator.Properties.Resources.FIND_CAPTION;
            this.searchButton.UseVisualStyleBackColor = true;
            this.searchButton.Visible = false;
            this.searchButton.Click += new System.EventHandler(this.searchButton_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel,
            this.toolStripStatusLabel1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 518);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(773, 22);
            this.statusStrip1.TabIndex = 11;
            // 
            // toolStripStatusLabel
            // 
            this.toolStripStatusLabel.Name = "toolStripStatusLabel";
            this.toolStripStatusLabel.Size = new System.Drawing.Size(0, 17);
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(39, 17);
            this.toolStripStatusLabel1.Text = "Ready";
            // 
            // RegistryExplorer
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(773, 540);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.searchButton);
            this.Controls.Add(this.searchText);
            this.Controls.Add(this.treeView);
            this.Controls.Add(this.menuStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "RegistryExplorer";
            this.Text = "Registry Explorer";
            this.Load += new System.EventHandler(this.RegistryExplorer_Load);
            this.Shown += new System.EventHandler(this.RegistryExplorer_Shown);
            this.nodeMenu.ResumeLayout(false);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.ContextMenuStrip nodeMenu;
        private System.Windows.Forms.ToolStripMenuItem googleToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem copyPathToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pruneFromTreeToolStripMenuItem1;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem legendToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem keyLegendToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem stringValueLegendToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem numberValueLegendToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem eexistingHivesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem hKLMToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem hKLMSystemToolStripMenuItem;
        private System.Windows.Forms.TextBox searchText;
        private System.Windows.Forms.Button searchButton;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;
        private System.Windows.Forms.TreeView treeView;
        private System.Windows.Forms.ToolStripMenuItem openFromCToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem cWindowsSystem32configSoftwareToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem cWindowsSystem32configSYSTEMToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem cRalsaliaVolumeInformationScratchpadcwindowssystem32configSoftwareToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem cRalsaliaVolumeInformationScratchpadcwindowssystem32configSYSTEMToolStripMenuItem;
    }
}
